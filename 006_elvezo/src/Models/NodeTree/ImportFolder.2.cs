/*
 * Represents an import folder in the node tree: either a root folder of an ImportItem, or a
 * subfolder built on demand from the file system. Each folder keeps a plain path in Id and a
 * stored path in RealPath. On Windows the stored path can take a volume-serial form written by
 * GetDriveIdPath and turned back into a drive-letter path by GetDriveLetterPath. The commands
 * created in the constructor handle removing and relocating root folders: each loads the import's
 * sounds from the database provider, keeps those under the folder via GetSoundFiles, then removes
 * or remaps those records before updating the parent ImportItem. RefreshSubFolders fills Children
 * with one ImportFolder per visible subdirectory.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Windowing;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Dock.Model;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using MonoMac.AppKit;
using FlacLibSharp.Wav;
using Avalonia.Media.Imaging;
using MonoMac.CoreAudioKit;
using System.Windows.Input;
using elvezo.Model.Menu;
using elvezo.ViewModels;
using elvezo.ViewModels.Menus;
using elvezo.Views;
using System.Reflection;
using System.Security.Cryptography;


namespace elvezo.Models.NodeTree
{
    public class ImportFolder : ParentItemBase, IChildItemBase
    {
        /// <summary>
        /// Starts true, and only RefreshSubFolders resets it, from the number of children it finds.
        /// </summary>
        private bool _HasSubFolders = true;
        public bool HasSubFolders
        {
            get => _HasSubFolders;
            set => this.RaiseAndSetIfChanged(ref _HasSubFolders, value);
        }
        /// <summary>
        /// Set from Directory.Exists(Id) by UpdateExistsStatus; while false, OnFirstClick shows a
        /// message instead of expanding.
        /// </summary>
        private bool _ExistsFolder = true;
        public bool ExistsFolder
        {
            get => _ExistsFolder;
            set => this.RaiseAndSetIfChanged(ref _ExistsFolder, value);
        }
        private bool _IsRootFolder = false;
        public bool IsRootFolder
        {
            get => _IsRootFolder;
            set => this.RaiseAndSetIfChanged(ref _IsRootFolder, value);
        }
        /// <summary>
        /// Holds the path in the form kept in the database records; GetSoundFiles and the remapping
        /// in relocation match and rewrite records by it.
        /// </summary>
        public string RealPath = "";
        /// <summary>
        /// Root-folder commands read ParentItem.Model.idImport and call back into ParentItem, so it
        /// must be set on root folders; RefreshSubFolders does not set it on children.
        /// </summary>
        public ImportItem ParentItem;
        public ImportFolder? ParentFolder = null;
        /// <summary>
        /// Selects the drive-id form in GetRealPath, which it uses only off macOS.
        /// </summary>
        public bool IsUseDriveId = false;
        public ICommand RemoveCommand { get; set; }
        public ICommand FirstCommand { get; set; }
        public ICommand RelocateRootFolderCommand { get; set; }
        public ICommand RemoveRootFolderCommand { get; set; }
        public ICommand OpenFolderInExplorerCommand { get; set; }
        public ImportFolder()
        {
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            FirstCommand = ReactiveCommand.Create(OnFirstClick);
            RelocateRootFolderCommand = ReactiveCommand.Create(OnRelocateRootFolder);
            RemoveRootFolderCommand = ReactiveCommand.Create(OnRemoveRootFolder);
            OpenFolderInExplorerCommand = ReactiveCommand.Create(OnRevealInExplorer);
        }
        private void OnRevealInExplorer()
        {
            Utils.OpenUrl(Id);
        }
        public void UpdateExistsStatus()
        {
            ExistsFolder = Directory.Exists(Id);
            if (!ExistsFolder && IsRootFolder)
            {
                // A root folder that has vanished loses its children, so no stale subfolders stay
                // listed.
                Children.Clear();
            }
        }
        private async void OnRemove()
        {
            // Only root folders can be removed through this command.
            if (!IsRootFolder) return;

            var result = await Utils.ShowQuestion($"Remove '{Title}' Folder?", $"Are you sure you want to remove this root folder?", false);
            if (result != ContentDialogResult.Primary) return;

            var dbProvider = ((App)Application.Current!).GetDBProvider();
            try
            {
                // Order matters: fetch all sounds of the import, keep those under RealPath, delete
                // their records, and only then detach the node. If any database step throws, the
                // node stays and the error is logged.
                var results = (await dbProvider.OnGetImportAllSoundAsync((int)ParentItem.Model.idImport));
                Dictionary<string, Sound> soundFiles = await GetSoundFiles(results, RealPath);
                await dbProvider.RemoveMissingSoundForRescan(soundFiles.Values.ToArray(), null, (int)ParentItem.Model.idImport);
                ParentItem.RemoveRootFolder(this);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Remove Root Folder: {ex.Message}");
            }
        }
        /// <summary>
        /// Runs the same database steps as OnRemove but skips the root-folder check, so it also
        /// acts on non-root folders.
        /// </summary>
        private async void OnRemoveRootFolder()
        {
            var result = await Utils.ShowQuestion($"Remove '{Title}' Missing Root Folder?", 
                   $"Are you sure you want to remove this ROOT folder?" + Environment.NewLine +
                   $"This will Remove the all Records including This Root Folder From Current DB and can't Un-Done", false);
            if (result != ContentDialogResult.Primary) return;

            var dbProvider = ((App)Application.Current!).GetDBProvider();
            try
            {
                var results = (await dbProvider.OnGetImportAllSoundAsync((int)ParentItem.Model.idImport));
                Dictionary<string, Sound> soundFiles = await GetSoundFiles(results, RealPath);
                await dbProvider.RemoveMissingSoundForRescan(soundFiles.Values.ToArray(), null, (int)ParentItem.Model.idImport);
                ParentItem.RemoveRootFolder(this);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Remove Root Folder: {ex.Message}");
            }
        }
        private async void OnRelocateRootFolder()
        {

            // 1. Open the Folder Picker
            var fileTypes = new FolderPickerOpenOptions { AllowMultiple = false, Title = "Select New Root Folder" };
            var topLevel = (Avalonia.Controls.TopLevel)MainWindow.Instance!;
            var folderPickerResult = await topLevel.StorageProvider.OpenFolderPickerAsync(fileTypes);

            // 2. Ensure the user actually picked a folder
            if (folderPickerResult == null || folderPickerResult.Count <= 0) return;

            // 3. Get the local path
            string rootPath = (folderPickerResult[0].Path.HostNameType != UriHostNameType.Basic)
                              ? folderPickerResult[0].Path.LocalPath
                              : Utils.UnescapeDataString(folderPickerResult[0].Path.AbsolutePath);

            var result = await Utils.ShowQuestion($"Relocate '{Title}' to New Path?", 
                       $"{Environment.NewLine}Old Path:  '{this.Id}'{Environment.NewLine}New Path:  '{rootPath}'{Environment.NewLine}{Environment.NewLine}{Environment.NewLine}NOTE:  This can NOT be undone, so make sure the above is correct before proceeding." +
                       Environment.NewLine, false);
            if (result != ContentDialogResult.Primary) return;

            DirectoryInfo dir = new DirectoryInfo(rootPath);
            // The new stored form is computed from the picked path. The old RealPath is captured
            // before it is overwritten, because both the filtering and the remap need the old
            // prefix.
            var realPath = GetDriveIdPath(rootPath);
            var oldRealPath = RealPath;

            var dbProvider = ((App)Application.Current!).GetDBProvider();
            try
            {
                var results = (await dbProvider.OnGetImportAllSoundAsync((int)ParentItem.Model.idImport));
                Dictionary<string, Sound> soundFiles =await GetSoundFiles(results, oldRealPath);
                // Records are remapped from the old prefix to the new one. Node state changes only
                // after this succeeds, so a failure leaves the node on the old path.
                await dbProvider.OnRemappingSoundRecords(soundFiles.Values.ToArray(), oldRealPath, realPath);

                Id = rootPath;               
                Title = dir.Name;
                RealPath = realPath;
                ExistsFolder = true;
                IsRootFolder = true;

                // The parent receives the old stored path and the new plain path, not the new
                // drive-id form.
                ParentItem.UpdateRootFolderPath(oldRealPath, rootPath);
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, $"OnRelocateRootFolder ERROR: {e.Message}");
            }
        }
        /// <summary>
        /// Off macOS with IsUseDriveId set, it returns RealPath when it already carries a drive-id
        /// marker and otherwise derives one from Id; in every other case it returns the full path
        /// of Id.
        /// </summary>
        public string GetRealPath()
        {
            if (IsUseDriveId && !Utils.IsMacOS())
            {
                // The pattern accepts a marker such as "<-1234>::", capturing the digits "1234".
                Match match = Regex.Match(RealPath, @"<-?(\d+):?>:?:?");
                if (match.Success && match.Groups.Count > 1)
                {
                    return RealPath;
                }
                return GetDriveIdPath(Id);
            }
            else
            {
                return Path.GetFullPath(Id);
            }
        }
        /// <summary>
        /// Returns both forms. If RealPath is in drive-id form, the plain path is resolved back
        /// from it; otherwise Id is the plain path and the drive-id form is derived from it.
        /// </summary>
        public (string Path, string DriveId) GetTwoPathsOnWindows()
        {
            string path = "";
            string driveId = "";
            Match match = Regex.Match(RealPath, @"<-?(\d+):?>:?:?");
            if (match.Success && match.Groups.Count > 1)
            {
                driveId = RealPath;
                path = GetDriveLetterPath(RealPath);

            }
            else
            {
                path = Id;
                driveId = GetDriveIdPath(Id);
            }
            return (path, driveId);
        }
        private void OnFirstClick()
        {
            if (!ExistsFolder)
            {
                if (IsRootFolder)
                {
                    Utils.ShowInfoMessage(LogEventType.Information,
                        "ROOT Folder NO longer Exists:",
                        $"This folder no longer exists in the same location it was imported from\n" +
                        $"'{Id}'\n" +
                        $"\nClick the 'Relocate' arrow to the right to choose it's new location."
                        , 0, false);
                }
                else
                {
                    Utils.ShowInfoMessage(LogEventType.Information,
                        "Sub Folder NO longer Exists:",
                        $"This folder no longer exists in the same location it was imported from\n" +
                        $"'{Id}'"
                        , 0, false);
                }
                return;
            }
            else
            {
                // Acts as a toggle: an unexpanded folder is re-read from disk and ends on Expand,
                // while an expanded one is emptied, marked collapsed and ends on Collapse.
                if (!IsExpanded)
                {
                    RefreshSubFolders();
                    Collapse();
                    Expand();
                }
                else
                {
                    Children.Clear();
                    IsExpanded = false;
                    Expand();
                    Collapse();
                }
            }
        }
        string GetFullPath(Sound sound)
        {
            // macOS records carry the full path directly; elsewhere it is rebuilt from folder and
            // filename.
            if (Utils.IsMacOS())
            {
                return sound.path;
            }
            return Path.Combine(sound.folder, sound.filename);
        }
        private async Task<Dictionary<string, Sound>> GetSoundFiles(IList<ImportSound> allSounds, string rootFolder)
        {
            Dictionary<string, Sound> results = new Dictionary<string, Sound>();
            var dbProvider = ((App)Application.Current!).GetDBProvider();
            // Without a database provider the result is an empty dictionary.
            if (dbProvider != null)
            {
                // Every ImportSound must carry an idSound, since its value is read without a null
                // check.
                var ids = allSounds.Select(x => x.idSound!.Value).ToArray();
                var soundItems = await dbProvider.OnGetSoundFromIdsAsync(ids);

                foreach (Sound item in soundItems)
                {
                    string path = GetFullPath(item);
                    // Matching ignores case and requires a separator or the end of the path right
                    // after the root. For example, root "C:\Music\" becomes "c:\music":
                    // "C:\Music\a.wav" matches, but "C:\Music2\a.wav" does not, because the next
                    // character is '2'.
                    string root = rootFolder.ToLower().TrimEnd('\\', '/');
                    if (path.ToLower().StartsWith(root) && (path.Length == root.Length || path[root.Length] == '\\' || path[root.Length] == '/'))
                    {
                        // The full path is the key, so two sounds with the same path make Add
                        // throw, and the callers' catch logs it.
                        results.Add(path, item);
                    }
                }
            }
            return results;
        }

        public override void PutIntoSearchBlock()
        {
            if (!IsShowHide) IsShowHide = true;

            // A folder whose real path already has a search block is not added a second time.
            var hasSearchBlock = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == GetRealPath()).FirstOrDefault();
            if (hasSearchBlock is not null) return;

            // The search field is "path" on macOS and "folder" elsewhere, always with a "starts
            // with" match.
            SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(GetRealPath(), Utils.IsMacOS() ? "path" : "folder", GetRealPath(), "starts with", PeekItemType.Folder));
        }
        public string GetDriveIdPath(string path)
        {
            string rootPath = Path.GetPathRoot(path);
            string driveId = Utils.GetVolumeSerialNumber(rootPath);
            // Replaces the drive root with the volume serial. For example, "D:\Music\Rock" with
            // root "D:\" and serial S becomes "<-S>::\Music\Rock".
            return $"<-{driveId}>::\\{path.Substring(rootPath.Length)}";
        }
        public string GetDriveLetterPath(string driveIdPath)
        {
            Match match = Regex.Match(driveIdPath, @"<-?(\d+):?>:?:?");
            if (match.Success && match.Groups.Count > 1)
            {
                string driveId = match.Groups[1].Value;
                string driveLetter = Utils.GetDriveLetter(driveId);
                if (!string.IsNullOrEmpty(driveLetter))
                {
                    // Skips the matched marker plus one more character, the backslash written by
                    // GetDriveIdPath, and joins the looked-up drive letter directly to the rest of
                    // the path.
                    return $"{driveLetter}{driveIdPath.Substring(match.Length + 1)}";
                }
            }
            // When there is no marker or no drive letter for the serial, the input comes back
            // unchanged.
            return driveIdPath;
        }
        public void RefreshSubFolders()
        {
            Children.Clear();
            string parentDirectory = Id;
            if (Directory.Exists(parentDirectory))
            {
                var subDirectories = Directory.EnumerateDirectories(parentDirectory, "*", SearchOption.TopDirectoryOnly);
                if (subDirectories.Count() > 0)
                {
                    foreach (var folderPath in subDirectories)
                    {
                        // The cache-name tests look at the whole path and ignore case, except for
                        // "__MACOSX", which is matched case-sensitively.
                        if (!folderPath.ToLower().Contains("_wfcache")
                            && !folderPath.ToLower().Contains("_localwfcache")
                            && !folderPath.ToLower().Contains("_bhcache")
                            && !folderPath.Contains("__MACOSX")
                            && !folderPath.ToLower().Contains("_bh3cache"))
                        {
                            var dir = new DirectoryInfo(folderPath);
                            bool isHidden = (dir.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
                            bool isSystem = (dir.Attributes & FileAttributes.System) == FileAttributes.System;
                            // Hidden and system directories are never listed.
                            if (!isHidden && !isSystem)
                            {
                                string realPath = GetDriveIdPath(folderPath);
                                // Each child inherits IsUseDriveId, FontSize and the current
                                // Version, and gets its own drive-id RealPath.
                                ImportFolder item = new ImportFolder()
                                {
                                    Id = folderPath,
                                    Title = Path.GetFileName(folderPath),
                                    RealPath = realPath,
                                    IsUseDriveId = IsUseDriveId,
                                    IsShowHide = true,
                                    IsStayingOnSelect = true,
                                    Version = MainWindowViewModel.Instance.Version,
                                    IsExpanded = false,
                                    IsEnabledText = true,
                                    HasSubFolders = true,
                                    FontSize = this.FontSize,
                                };
                                Children.Add(item);
                            }
                        }
                    }
                }
                // Updated only when the directory exists; for a missing directory the previous
                // value stays while Children is left empty.
                HasSubFolders = (Children.Count > 0) ? true : false;
            }
        }


        internal void OpenFolder()
        {
            Utils.OpenUrl(Id);
        }
    }
}

/*
 * Folder node under an import in the node tree. It lists its subfolders on demand, tracks whether
 * the folder still exists on disk, and for root folders handles removal and relocation in the
 * database. Id holds the plain on-disk path. RealPath holds a Windows form that names the volume
 * by serial number instead of a drive letter, such as "<-N>::\Music\A", and the path helpers
 * convert between the two forms. Removal and relocation both load the import's sounds, keep those
 * under this folder with GetSoundFiles, and update their records before telling the parent
 * ImportItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Platform.Storage;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using ContentDialogResult = FluentAvalonia.UI.Controls.ContentDialogResult;
using LogEventType = elvezo.Helper.LogEventType;

namespace elvezo.Models.NodeTree;

public class ImportFolder : ParentItemBase, IChildItemBase
{
    private bool _HasSubFolders = true;
    private bool _ExistsFolder = true;
    private bool _IsRootFolder;
    /// <summary>
    /// Drive-id form of the path, set from GetDriveIdPath for subfolders and on relocation; it is
    /// also the prefix used to find this folder's sounds when removing or relocating.
    /// </summary>
    public string RealPath = "";

    public ImportItem? ParentItem;
    public ImportFolder? ParentFolder;
    /// <summary>
    /// When this is false, or on macOS, GetRealPath returns the plain full path of Id instead of a
    /// drive-id path. Subfolders inherit the value from their parent.
    /// </summary>
    public bool IsUseDriveId = false;

    public bool HasSubFolders
    {
        get => this._HasSubFolders;
        set => this.RaiseAndSetIfChanged(ref this._HasSubFolders, value);
    }

    public bool ExistsFolder
    {
        get => this._ExistsFolder;
        set => this.RaiseAndSetIfChanged(ref this._ExistsFolder, value);
    }
    public bool IsRootFolder
    {
        get => this._IsRootFolder;
        set => this.RaiseAndSetIfChanged(ref this._IsRootFolder, value);
    }

    public ICommand RemoveCommand { get; set; }
    public ICommand FirstCommand { get; set; }
    public ICommand RelocateRootFolderCommand { get; set; }
    public ICommand RemoveRootFolderCommand { get; set; }
    public ICommand OpenFolderInExplorerCommand { get; set; }

    public ImportFolder()
    {
        this.RemoveCommand = ReactiveCommand.Create(OnRemove);
        this.FirstCommand = ReactiveCommand.Create(OnFirstClick);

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
        // A missing root folder also loses its children, while a missing subfolder keeps them.
        this.ExistsFolder = Directory.Exists(this.Id);
        if (!this.ExistsFolder && IsRootFolder)
            this.Children.Clear();
    }

    private async void OnRemove()
    {
        // Only root folders can be removed; on subfolders the command does nothing.
        if (!this.IsRootFolder)
            return;

        var result = await Utils.ShowQuestion("Remove '" + this.Title + "' Folder?", "Are you sure you want to remove this root folder?");
        if (result != ContentDialogResult.Primary)
            return;

        IDBProvider db = ((App)Avalonia.Application.Current)!.GetDBProvider();
        try
        {
            // ParentItem and idImport must be set. A null throws into the catch below before
            // anything has changed, so the error is only logged.
            var allSounds = await db.OnGetImportAllSoundAsync(ParentItem!.Model.idImport!.Value);
            var soundsMap = await GetSoundFiles(allSounds, RealPath);

            // Database records for sounds under this folder are removed before the node leaves its
            // parent, so a database failure keeps the node in place.
            await db.RemoveMissingSoundForRescan([.. soundsMap.Values], null, ParentItem.Model.idImport.Value);

            //remove root folder from the import
            ParentItem.RemoveRootFolder(this);
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, "Remove Root Folder: " + ex.Message);
        }
    }

    private async void OnRemoveRootFolder()
    {
        // Same flow as OnRemove, but without the root-folder check and with a stronger warning.
        var result = await Utils.ShowQuestion("Remove '" + this.Title + "' Missing Root Folder?", "Are you sure you want to remove this ROOT folder?" +
                                                                    Environment.NewLine + "This will Remove the all Records including This Root Folder From Current DB and can't Un-Done");
        if (result != ContentDialogResult.Primary)
            return;

        IDBProvider db = ((App)Avalonia.Application.Current)!.GetDBProvider();
        try
        {
            var allSounds = await db.OnGetImportAllSoundAsync(ParentItem!.Model.idImport!.Value);
            var soundsMap = await GetSoundFiles(allSounds, RealPath);//RealPath is used to search into the path_real, folder_real

            await db.RemoveMissingSoundForRescan([.. soundsMap.Values], null, ParentItem.Model.idImport.Value);

            //remove root folder from the import
            ParentItem.RemoveRootFolder(this);
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, "Remove Root Folder: " + ex.Message);
        }
    }

    private async void OnRelocateRootFolder()
    {
        var window = MainWindow.Instance;
        var folders = await window.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions
            {
                AllowMultiple = false,
                Title = "Select New Root Folder"
            });

        if (folders != null && folders.Count > 0)
        {
            string rootPath;
            if (folders[0].Path.HostNameType != UriHostNameType.Basic)
            {
                rootPath = folders[0].Path.LocalPath;
            }
            else
            {
                rootPath = Utils.UnescapeDataString(folders[0].Path.AbsolutePath);
            }

            var result = await Utils.ShowQuestion("Relocate '" + this.Title + "' to New Path?", Environment.NewLine +
                                                                                                "Old Path:  '" + this.Id + "'" + Environment.NewLine +
                                                                                                "New Path:  '" + rootPath + "'" +
                                                                                                Environment.NewLine + Environment.NewLine + Environment.NewLine +
                                                                                                "NOTE:  This can NOT be undone, so make sure the above is correct before proceeding." + Environment.NewLine);
            if (result != ContentDialogResult.Primary)
                return;

            var dir = new DirectoryInfo(rootPath);
            // The new drive-id path comes from the picked folder. The old one is the current
            // RealPath, which is both the prefix for finding the affected sounds and the prefix
            // that the remap replaces.
            var driveId = GetDriveIdPath(rootPath);
            var oldDriveId = RealPath;

            IDBProvider db = ((App)Avalonia.Application.Current)!.GetDBProvider();
            try
            {
                var allSounds = await db.OnGetImportAllSoundAsync(ParentItem!.Model.idImport!.Value);
                var soundsMap = await GetSoundFiles(allSounds, oldDriveId);//oldDriveId is used to search into the path_real, folder_real

                // Records are remapped before the node's Id, Title and RealPath change, so a
                // failure here leaves the node pointing at the old location.
                await db.OnRemappingSoundRecords([.. soundsMap.Values], oldDriveId, driveId);

                //update reforlder path in the imports
                this.Id = rootPath;
                this.Title = dir.Name;
                this.RealPath = driveId;
                this.ExistsFolder = true;
                this.IsRootFolder = true;

                // The parent receives the old drive-id path and the new plain path, not the new
                // drive-id path.
                ParentItem.UpdateRootFolderPath(oldDriveId, rootPath);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "OnRelocateRootFolder ERROR: " + ex.Message);
            }
        }
    }

    public string GetRealPath()
    {
        // With IsUseDriveId true on Windows, a RealPath already in "<-N>" form is returned as it
        // is; any other RealPath is rebuilt from Id.
        if (!IsUseDriveId || Utils.IsMacOS())
            return Path.GetFullPath(Id!);

        // The pattern accepts "<-123>::" and looser forms without the dash or the colons; group 1
        // captures the digits.
        var match = Regex.Match(RealPath, @"<-?(\d+):?>:?:?");
        if (match.Success && match.Groups.Count > 1)
            return RealPath;

        return GetDriveIdPath(Id!);
    }

    public (string Path, string DriveIdPath) GetTwoPathsOnWindows()
    {
        string path;
        string driveIdPath;

        var match = Regex.Match(RealPath, @"<-?(\d+):?>:?:?");
        if (match.Success && match.Groups.Count > 1)
        {
            driveIdPath = RealPath;
            // A drive-id RealPath is turned back into a lettered path. If no letter is found for
            // the serial, GetDriveLetterPath returns RealPath unchanged, so both values in the
            // tuple can be equal.
            path = GetDriveLetterPath(RealPath);
        }
        else
        {
            path = Id!;
            driveIdPath = GetDriveIdPath(Id!);
        }

        return (path, driveIdPath);
    }

    private void OnFirstClick()
    {
        if (!ExistsFolder)
        {
            if (IsRootFolder)
            {
                Utils.ShowInfoMessage(LogEventType.Warn, "ROOT Folder NO longer Exists:",
                    "This folder no longer exists in the same location it was imported from" + "\n\'" + Id + "\'" +
                    "\n\nClick the 'Relocate' arrow to the right to choose it's new location.");
            }
            else
            {
                Utils.ShowInfoMessage(LogEventType.Warn, "Sub Folder NO longer Exists:",
                    "This folder no longer exists in the same location it was imported from" + "\n\'" + Id + "\'");
            }
        }
        else
        {
            // When collapsed, the children are rebuilt from disk before the Collapse then Expand
            // calls. When expanded, the children are cleared and IsExpanded is reset before the
            // Expand then Collapse calls.
            if (!base.IsExpanded)
            {
                this.RefreshSubFolders();
                this.Collapse();
                this.Expand();
            }
            else
            {
                base.Children.Clear();
                base.IsExpanded = false;
                this.Expand();
                this.Collapse();
            }
        }
    }

    private string GetFullPath(Sound sound)
    {
        // NOTE: the path of sound is a sound file path, not a sound folder path
        if (Utils.IsMacOS())
        {
            return sound.path!;
        }
        else
        {
            // Example on Windows: folder "D:\Music" and filename "a.wav" give "D:\Music\a.wav".
            return Path.Combine(sound.folder!, sound.filename!);
        }
    }

    private async Task<Dictionary<string, Sound>> GetSoundFiles(IList<ImportSound>? allSounds, string rootFolder)
    {
        var results = new Dictionary<string, Sound>();
        var db = ((App)Avalonia.Application.Current!).GetDBProvider();
        if (db is not null)
        {
            // allSounds must be non-null and every idSound must be set; a null throws out to the
            // caller's catch.
            var ids = allSounds!.Select(x => x.idSound!.Value).ToArray();
            var sounds = await db.OnGetSoundFromIdsAsync(ids);
            foreach (var item in sounds)
            {
                var path = GetFullPath(item);
                var lowerPath = path.ToLower();
                // The comparison ignores case and ignores a trailing separator on the root.
                var lowerRoot = rootFolder.ToLower().TrimEnd('\\', '/');
                // The character after the root must be a separator. So root "D:\Music" matches
                // "D:\Music\a.wav" but not "D:\Music2\a.wav" or the root itself.
                if (lowerPath.StartsWith(lowerRoot) && lowerPath.Length > lowerRoot.Length &&
                    (lowerPath[lowerRoot.Length] == '\\' || lowerPath[lowerRoot.Length] == '/'))//need short string to full string matching
                {
                    // Add throws on a duplicate path, which ends the whole lookup with an
                    // exception.
                    results.Add(path, item);
                }
            }
        }
        return results;
    }

    public override void PutIntoSearchBlock()
    {
        // The node is made visible before the duplicate check, so this happens even when no block
        // is added.
        if (!this.IsShowHide)
            this.IsShowHide = true;

        var existBlock = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == GetRealPath()).FirstOrDefault();
        if (existBlock != null)
            return;

        // The block filters on "path" on macOS and on "folder" elsewhere with a starts-with match,
        // so sounds in nested subfolders match too.
        SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(GetRealPath(),
            Utils.IsMacOS() ? "path" : "folder",
            GetRealPath(), "starts with", PeekItemType.Folder));
    }

    public string GetDriveIdPath(string path)
    {
        // Example: "D:\Music\A" has root "D:\", so with volume serial N the result is
        // "<-N>::\Music\A".
        var driveLetter = Path.GetPathRoot(path);
        var driveId = Utils.GetVolumeSerialNumber(driveLetter);
        return "<-" + driveId + ">" + "::" + @"\" + path.Substring(driveLetter!.Length);
    }

    public string GetDriveLetterPath(string driveIdPath)
    {
        var match = Regex.Match(driveIdPath, @"<-?(\d+):?>:?:?");
        if (match.Success && match.Groups.Count > 1)
        {
            // The digits are looked up as a volume serial. Substring drops the matched prefix and
            // one separator after it, so "<-N>::\Music\A" leaves "Music\A" to append to the
            // drive-letter string.
            var driveLetter = Utils.GetDriveLetter(match.Groups[1].Value);
            if (!string.IsNullOrEmpty(driveLetter))
                return driveLetter + driveIdPath.Substring(match.Length + 1);
        }

        // An unknown serial, or input that does not match the pattern, is returned unchanged.
        return driveIdPath;
    }

    public void RefreshSubFolders()
    {
        base.Children.Clear();
        string fullPath = this.Id!;
        if (Directory.Exists(fullPath))
        {
            IEnumerable<string> subDirs = Directory.EnumerateDirectories(fullPath, "*", SearchOption.TopDirectoryOnly);
            if (subDirs.Count() > 0)
            {
                foreach (string subFolder in subDirs)
                {
                    // Cache folders and macOS archive metadata folders are skipped by a substring
                    // test on the full path. If this folder's own path contains one of these
                    // names, every subfolder is skipped.
                    if (subFolder.ToLower().Contains("_wfcache") ||
                        subFolder.ToLower().Contains("_localwfcache") ||
                        subFolder.ToLower().Contains("_bhcache") ||
                        subFolder.Contains("__MACOSX") ||
                        subFolder.ToLower().Contains("_bh3cache"))
                        continue;

                    var dirInfo = new DirectoryInfo(subFolder);
                    bool isHidden = ((dirInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden);
                    bool isSystemDir = ((dirInfo.Attributes & FileAttributes.System) == FileAttributes.System);
                    if (isHidden || isSystemDir)
                        continue;

                    var driveId = GetDriveIdPath(subFolder);
                    // New subfolders start collapsed with HasSubFolders true; the real value is
                    // set only when they refresh their own subfolders.
                    var folder = new ImportFolder
                    {
                        Id = subFolder,
                        Title = Path.GetFileName(subFolder),
                        RealPath = driveId,
                        IsUseDriveId = this.IsUseDriveId,
                        IsShowHide = true,
                        IsStayingOnSelect = true,
                        Version = MainWindowViewModel.Instance.Version,
                        IsExpanded = false,
                        IsEnabledText =  true,
                        HasSubFolders = true,
                        FontSize = FontSize
                    };
                    base.Children.Add(folder);
                }
            }

            // This is set only when the folder exists. For a missing folder the old flag stays,
            // while the children have already been cleared.
            this.HasSubFolders = base.Children.Count > 0;
        }
    }

    internal void OpenFolder()
    {
        Utils.OpenUrl(Id!);
    }
}

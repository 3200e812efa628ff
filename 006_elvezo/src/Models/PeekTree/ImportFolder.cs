/*
 * Represents a folder of an import as a lazily filled tree node whose Id is the folder's full
 * path. Subfolders are read from disk only when the node is opened through FirstCommand, which
 * fills Children via RefreshSubFolders and then collapses and re-expands the node so the tree
 * shows the new children. RemoveCommand acts only on root folders: after confirmation it loads the
 * import's sounds from the database, keeps those whose full path lies under Id, removes them, and
 * then detaches the folder from ParentItem. PutIntoSearchBlock turns the folder into a "starts
 * with" search filter.
 */
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Menus;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace elvezo.Models.PeekTree
{
    public class ImportFolder : ParentItemBase, IChildItemBase
    {
        /// <summary>
        /// Starts true so an unscanned folder shows an expander; RefreshSubFolders later sets the
        /// real value.
        /// </summary>
        private bool _HasSubFolders = true;
        public bool HasSubFolders { get { return _HasSubFolders; } set { this.RaiseAndSetIfChanged(ref _HasSubFolders, value); } }

        private bool _IsRootFolder;
        public bool IsRootFolder { get { return _IsRootFolder; } set { this.RaiseAndSetIfChanged(ref _IsRootFolder, value); } }

        public ICommand RemoveCommand { get; set; }
        public ICommand FirstCommand { get; set; }

        /// <summary>
        /// Must be set, with a non-null Model.idImport, before RemoveCommand runs; otherwise
        /// onRemove fails inside its try and only logs the error.
        /// </summary>
        public ImportItem ParentItem;

        public ImportFolder()
        {
            RemoveCommand = ReactiveCommand.Create(onRemove);
            FirstCommand = ReactiveCommand.Create(OnFirstClick);
        }

        #region Commands
        private void OnFirstClick()
        {
            if (!IsExpanded)
            {
                //Check if folder has still subfolders                
                RefreshSubFolders();

                //after find out we need to refresh the tree now.
                Collapse();
                Expand();
            }
            else
            {
                // In the expanded case IsExpanded is cleared first, then Expand and Collapse run
                // in that order, leaving the node closed.
                IsExpanded = false;
                Expand();
                Collapse();
            }              
        }
        /// <summary>
        /// On macOS a sound is matched on its stored path; on other platforms it is matched on
        /// folder joined with filename.
        /// </summary>
        private string GetFullPath(Sound sound)
        {
            if (Utils.IsMacOS())
            {
                return sound.path;
            }
            else
            {
                return System.IO.Path.Combine(sound.folder, sound.filename);
            }
        }
        private async void onRemove()
        {
            // Non-root folders ignore the command. The dialog runs before the try, so only
            // failures in the database steps and the detach are logged.
            if (!IsRootFolder) return;
            var result = await Utils.ShowQuestion($"Remove '{Title}' Folder?", $"Are you sure you want to remove this root folder?");
            if (result != ContentDialogResult.Primary)
                return;

            IDBProvider dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
            try
            {
                var allSounds = await dbProvider.OnGetImportAllSoundAsync(ParentItem.Model.idImport.Value);
                var found = await GetSoundFiles(allSounds, Id);                
                // The sounds are removed from the database before the node leaves the tree, so a
                // failure here keeps the folder shown.
                await dbProvider.RemoveMissingSoundForRescan(found.Values.ToArray(), null, ParentItem.Model.idImport.Value);
                ParentItem.RemoveRootFolder(this);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "Remove Root Folder: " + ex.Message);                              
            }
        }
        private async Task<Dictionary<string, elvezo.Database.Domain.Entities.Sound>> GetSoundFiles(IList<ImportSound> allSounds, string rootFolder)
        {
            Dictionary<string, Sound> results = new Dictionary<string, Sound>();
            IDBProvider dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
            if (dbProvider != null)
            {
                // Every import sound must carry an idSound, because .Value throws on a null id.
                long[] ids = allSounds.Select(x => x.idSound.Value).ToArray();
                var allSound = await dbProvider.OnGetSoundFromIdsAsync(ids);
                foreach (var sound in allSound)
                {
                    string path = GetFullPath(sound);
                    // Matching is a case-insensitive prefix test that must end at a path
                    // separator, so a root like C:\Sfx does not match sounds under C:\Sfx2.
                    string root = rootFolder.TrimEnd('\\', '/').ToLower();
                    string lowerPath = path.ToLower();
                    // For a root of "C:\Sfx\", trimmed to "c:\sfx", the path "c:\sfx\boom.wav" has
                    // '\' at index 6 and matches, while "c:\sfx2\a.wav" has '2' there and is
                    // skipped. Dictionary.Add throws if two sounds share the same path.
                    if (lowerPath.StartsWith(root) && (lowerPath.Length == root.Length || lowerPath[root.Length] == '\\' || lowerPath[root.Length] == '/'))
                        results.Add(path, sound);
                }
            }
            // The result is an empty dictionary when no database provider is available.
            return results;
        }
        #endregion
   
        public override void PutIntoSearchBlock()
        {
            // The folder is made visible before the duplicate check, so a repeated call still
            // shows it.
            if (!IsShowHide) IsShowHide = true;
            SearchBlockViewModel? searchBlock = SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Id == Id).FirstOrDefault();
            if (searchBlock != null) return;

            // Only one block is added per folder Id. It filters on "path" on macOS and on "folder"
            // elsewhere, in line with how GetFullPath builds paths.
            SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, (Utils.IsMacOS() ? "path" : "folder"), Id, "starts with", PeekItemType.ImportFolder));
        }
        public void RefreshSubFolders()
        {
            //no refresh required. already has children
            if (Children.Count > 0) return;

            // A missing directory leaves Children empty and HasSubFolders unchanged.
            string folder = Id;
            if (Directory.Exists(folder))
            {
                var enumeration = Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly);
                // Count walks the directory listing once, and the foreach below walks it a second
                // time.
                if (Enumerable.Count(enumeration) > 0)
                {
                    foreach (string path in enumeration)
                    {
                        // Cache folder names are matched anywhere in the path without regard to
                        // case, while "__MACOSX" is matched case-sensitively; hidden and system
                        // folders are dropped just below.
                        if (!path.ToLower().Contains("_wfcache") && !path.ToLower().Contains("_localwfcache")
                            && !path.ToLower().Contains("_bhcache") && !path.Contains("__MACOSX") && !path.ToLower().Contains("_bh3cache"))
                        {
                            DirectoryInfo info = new DirectoryInfo(path);
                            bool IsHidden = (info.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
                            bool IsSystem = (info.Attributes & FileAttributes.System) == FileAttributes.System;
                            if (IsHidden || IsSystem) continue;

                            // Each child starts collapsed with HasSubFolders true, so its own
                            // subfolders are read only when it is opened.
                            ImportFolder? child = new ImportFolder()
                            {
                                Id = path,
                                Title = Path.GetFileName(path),
                                IsShowHide = true,
                                IsStayingOnSelect = true,
                                Version = MainWindowViewModel.Instance.Version,
                                IsExpanded = false,
                                IsEnabledText = true,
                                HasSubFolders = true,
                                FontSize = this.FontSize
                            };
                            Children.Add(child);
                        }                                               
                    }
                }
                // A folder whose subfolders were all filtered out ends up with no expander.
                HasSubFolders = Children.Count > 0;
            }
        }
        internal void OpenFolder()
        {
            // The folder path is passed unchanged to Utils.OpenUrl.
            Utils.OpenUrl(Id);
        }
    }
}

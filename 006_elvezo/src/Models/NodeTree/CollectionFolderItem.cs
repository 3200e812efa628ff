/*
 * Models one folder in a tree of sound collections. The folder keeps subfolders and file entries
 * in Children and links upward through Owner. It exposes commands to add, remove, sort and rename
 * folders, and to promote a folder to a top-level collection. The two AddFiles overloads turn the
 * sounds selected in ResultsViewModel into CollectionFileItem entries, either appended at the end
 * or placed next to an existing entry. Several operations walk the subtree depth-first with an
 * explicit stack to gather paths, flag files or drop entries whose files are gone. Most changes
 * end with Save(), which climbs Owner to the nearest CollectionRoot and lets it persist.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.Theme.Styling;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Path = System.IO.Path;

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// Folder node whose Children can mix CollectionFolderItem subfolders and CollectionFileItem
    /// entries. Child types other than these two are skipped by RenameFiles and dropped by
    /// OnSortFolder. IEditableObject only does work in EndEdit, which cleans the edited Title and
    /// saves.
    /// </summary>
    public class CollectionFolderItem : ParentItemBase, IFolderItem, IEditableObject
    {
        /// <summary>
        /// Backing fields for the three border flags. Only the top and bottom setters also
        /// recompute a brush.
        /// </summary>
        private bool _IsVisibleBottomBorder;
        private bool _IsVisibleTopBorder;
        private bool _IsVisibleMainBorder;
        /// <summary>
        /// Brushes exposed to the view. They are replaced only through ShowTopDropLine and
        /// ShowBottomDropLine, never edited in place.
        /// </summary>
        private SolidColorBrush _TopDropLineBrush;
        private SolidColorBrush _BottomDropLineBrush;
        /// <summary>
        /// Persisted folder record, which may be null. The PropertyChanged handler copies
        /// IsExpanded into it so the stored state follows the tree.
        /// </summary>
        public FolderCollection Model;

        public bool IsVisibleBottomBorder
        {
            get { return _IsVisibleBottomBorder; }
            set
            {
                // The brush update runs after RaiseAndSetIfChanged even when the value did not
                // change, so setting the same flag again still re-reads the theme resource.
                this.RaiseAndSetIfChanged(ref _IsVisibleBottomBorder, value);
                ShowBottomDropLine(value);
            }
        }

        public bool IsVisibleTopBorder
        {
            get { return _IsVisibleTopBorder; }
            set
            {
                // Mirrors IsVisibleBottomBorder: it raises the change, then always refreshes
                // TopDropLineBrush from the theme.
                this.RaiseAndSetIfChanged(ref _IsVisibleTopBorder, value);
                ShowTopDropLine(value);
            }
        }

        public bool IsVisibleMainBorder
        {
            get { return _IsVisibleMainBorder; }
            // Plain notifying property with no brush attached, unlike the top and bottom flags.
            set { this.RaiseAndSetIfChanged(ref _IsVisibleMainBorder, value); }
        }

        public SolidColorBrush TopDropLineBrush
        {
            get { return _TopDropLineBrush; }
            set { this.RaiseAndSetIfChanged(ref _TopDropLineBrush, value); }
        }

        public SolidColorBrush BottomDropLineBrush
        {
            get { return _BottomDropLineBrush; }
            set { this.RaiseAndSetIfChanged(ref _BottomDropLineBrush, value); }
        }

        /// <summary>
        /// Each command wraps one private handler bound in the constructor and has no can-execute
        /// condition.
        /// </summary>
        public ICommand AddFolderCommand { get; }
        public ICommand RemoveFolderCommand { get; }
        public ICommand MarkAsUnTransferedCommand { get; }
        public ICommand ShowContentsCommand { get; }
        public ICommand MakeRootCollectionCommand { get; }
        public ICommand SortFolderCommand { get; }
        public ICommand RenameFolderCommand { get; }

        /// <summary>
        /// Title chosen by the last OnAddFolder call, for example "Sub Folder 03". It stays empty
        /// until a folder has been added through this item.
        /// </summary>
        public string NewFolderName = "";

        public CollectionFolderItem()
        {
            // ReactiveCommand.Create with a plain Action makes every command always executable.
            // Async handlers such as OnRemoveFolder are async void, so the command completes
            // before their dialogs close.
            AddFolderCommand = ReactiveCommand.Create(OnAddFolder);
            RemoveFolderCommand = ReactiveCommand.Create(OnRemoveFolder);
            MarkAsUnTransferedCommand = ReactiveCommand.Create(OnMarkAsUnTransfered);
            ShowContentsCommand = ReactiveCommand.Create(OnShowContents);
            MakeRootCollectionCommand = ReactiveCommand.Create(OnMakeRootCollection);
            SortFolderCommand = ReactiveCommand.Create(OnSortFolder);
            RenameFolderCommand = ReactiveCommand.Create(OnRenameFolder);
            // Listens to its own notifications so that IsExpanded changes inherited from the base
            // class reach Model.
            PropertyChanged += CollectionFolderItem_PropertyChanged;
        }

        private void CollectionFolderItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsExpanded))
            {
                // Writes only when Model exists and differs, which avoids a redundant assignment
                // (and any notification it would raise) each time the tree expands or collapses
                // this node.
                if (Model != null && Model.IsExpanded != IsExpanded)
                {
                    Model.IsExpanded = IsExpanded;
                }
            }
        }

        /// <summary>
        /// Entry point that starts the recursive pass at this folder. The dictionary is handed
        /// unchanged to every file entry below, which decides for itself what to rename.
        /// </summary>
        public void RenameFiles(Dictionary<string, string> oldNewFiles)
        {
            RenameFiles(this, oldNewFiles);
        }

        /// <summary>
        /// Recurses folder by folder. Files are delegated to CollectionFileItem.RenameFiles and
        /// subfolders recurse, so the call depth equals the nesting depth of the folders.
        /// </summary>
        private void RenameFiles(CollectionFolderItem folderItem, Dictionary<string, string> oldNewFiles)
        {
            // Guards the recursive call. With the casts below, a null child never reaches this
            // point, so in practice only an explicit null argument stops here.
            if (folderItem == null) { return; }

            foreach (IChildItemBase childItem in folderItem.Children)
            {
                CollectionFileItem fileItem = childItem as CollectionFileItem;
                if (fileItem != null)
                {
                    // Each file entry receives the whole map. Nothing is removed from oldNewFiles,
                    // so one entry can match files in several folders.
                    fileItem.RenameFiles(oldNewFiles);
                }
                else
                {
                    CollectionFolderItem nodeItem = childItem as CollectionFolderItem;
                    if (nodeItem != null)
                    {
                        RenameFiles(nodeItem, oldNewFiles);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the top drop-line brush from the theme: the accent resource when shown, the
        /// tertiary background resource when hidden.
        /// </summary>
        private void ShowTopDropLine(bool isShow)
        {
            SolidColorBrush? newStyle = null;
            if (isShow)
            {
                // The resource may be stored either as a ready SolidColorBrush or as a bare Color.
                // Both forms are accepted below.
                if (elvezoTheme.Instance.TryGetValue("SystemAccentColor", out object? resourceColor))
                {
                    SolidColorBrush? brush = resourceColor as SolidColorBrush;
                    if (brush != null)
                    {
                        newStyle = brush;
                    }
                    else if (resourceColor is Color color)
                    {
                        // A bare Color is wrapped in a new brush each time, so repeated toggles
                        // create fresh brush objects.
                        newStyle = new SolidColorBrush(color);
                    }
                }
            }
            else
            {
                // Hiding does not clear the brush. It switches to the background resource so the
                // line blends in.
                if (elvezoTheme.Instance.TryGetValue("SolidBackgroundFillColorTertiary", out object? resourceColor))
                {
                    SolidColorBrush? brush = resourceColor as SolidColorBrush;
                    if (brush != null)
                    {
                        newStyle = brush;
                    }
                    else if (resourceColor is Color color)
                    {
                        newStyle = new SolidColorBrush(color);
                    }
                }
            }

            // If the key is missing or holds some other type, the previous brush is kept rather
            // than set to null.
            if (newStyle != null)
            {
                TopDropLineBrush = newStyle;
            }
        }

        /// <summary>
        /// Same lookup as ShowTopDropLine, applied to BottomDropLineBrush. A change to one resource
        /// key or fallback rule must be made in both methods.
        /// </summary>
        private void ShowBottomDropLine(bool isShow)
        {
            SolidColorBrush? newStyle = null;
            if (isShow)
            {
                if (elvezoTheme.Instance.TryGetValue("SystemAccentColor", out object? resourceColor))
                {
                    SolidColorBrush? brush = resourceColor as SolidColorBrush;
                    if (brush != null)
                    {
                        newStyle = brush;
                    }
                    else if (resourceColor is Color color)
                    {
                        newStyle = new SolidColorBrush(color);
                    }
                }
            }
            else
            {
                if (elvezoTheme.Instance.TryGetValue("SolidBackgroundFillColorTertiary", out object? resourceColor))
                {
                    SolidColorBrush? brush = resourceColor as SolidColorBrush;
                    if (brush != null)
                    {
                        newStyle = brush;
                    }
                    else if (resourceColor is Color color)
                    {
                        newStyle = new SolidColorBrush(color);
                    }
                }
            }

            if (newStyle != null)
            {
                BottomDropLineBrush = newStyle;
            }
        }

        /// <summary>
        /// Moves this folder out of its current parent and wraps it in a new CollectionRoot placed
        /// directly under the CollectionModel. A title clash with an existing top-level collection
        /// stops the move with a warning.
        /// </summary>
        private void OnMakeRootCollection()
        {
            IChildItemBase? owner = Owner;
            // Climbs the Owner chain until it reaches a CollectionModel, passing through folders
            // and the current CollectionRoot on the way.
            while (owner is not CollectionModel)
            {
                owner = owner.Owner;
            }

            CollectionModel? collectionModel = owner as CollectionModel;
            if (collectionModel != null)
            {
                // Titles are compared with ==, which is exact and case-sensitive: an existing root
                // "Drums" blocks a folder named "Drums" but not one named "drums".
                if (collectionModel.Children.Where(x => x.Title == Title).FirstOrDefault() != null)
                {
                    Utils.ShowInfoMessage(LogEventType.Warning, "Found the Root Collection with '" + Title + "'!",
                        "Please Rename this Folder or Root Collectin");
                    return;
                }

                if (Owner != null)
                {
                    // The folder is detached before the new root is created. The Owner property of
                    // this folder is not reassigned anywhere in this method.
                    Owner.Children.Remove(this);
                }

                // The new root copies Title and FontSize from this folder, gets a fresh Guid as
                // Id, and builds its remove-menu caption from the same Title.
                CollectionRoot newItem = new CollectionRoot
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = Title,
                    Children = new ObservableCollection<IChildItemBase>(),
                    FontSize = FontSize,
                    Owner = collectionModel,
                    RemoveCollectionTitle = "Remove Collection Named '" + Title + "'"
                };

                // The root is added to the model before the folder is placed under it, so the
                // model already contains the new root when its Children changes.
                collectionModel.Children.Add(newItem);
                newItem.Children.Add(this);
                newItem.Collapse();
                newItem.Expand();

                Utils.ShowInfoMessage(LogEventType.Information,
                    "Moved '" + Title + "' Folder to Root Collection Successfuly");

                // Two saves. Save() climbs from this folder's Owner reference, and newItem.Save()
                // persists the new root that now holds the folder.
                Save();
                newItem.Save();
            }
        }

        /// <summary>
        /// Rebuilds Children with subfolders first and files after, each group ordered by Title.
        /// Example: [b.wav, Zeta, a.wav, Alpha] becomes [Alpha, Zeta, a.wav, b.wav].
        /// </summary>
        private void OnSortFolder()
        {
            // OrderBy uses the default culture-aware string comparison and is stable, so items
            // with equal titles keep their relative order.
            List<IChildItemBase> nodes = Children.Where(x => x is CollectionFolderItem).OrderBy(x => x.Title).ToList();
            List<IChildItemBase> files = Children.Where(x => x is CollectionFileItem).OrderBy(x => x.Title).ToList();
            // Assigns a new collection instead of reordering the old one. Any child that is
            // neither a folder nor a file entry is not carried over.
            Children = new ObservableCollection<IChildItemBase>(nodes);
            foreach (IChildItemBase file in files)
            {
                Children.Add(file);
            }

            // The collapse/expand pair runs after Children has been replaced with the new
            // collection object.
            Collapse();
            Expand();
        }

        /// <summary>
        /// Editing starts only when Cell is a TreeDataGridCell. If the call throws, the error is
        /// logged and nothing else happens.
        /// </summary>
        private void OnRenameFolder()
        {
            if (Cell != null)
            {
                // Queued on the UI thread. The returned operation is discarded, so the command
                // returns before editing begins.
                _ = Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        (Cell as Avalonia.Controls.Primitives.TreeDataGridCell)?.BeginEdit();
                    }
                    catch (Exception ex)
                    {
                        Utils.DeepLogWrite("OnRenameFolder BeginEdit failed: " + ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Sends every collected path as one search. Nothing is searched when the subtree holds no
        /// usable file entries.
        /// </summary>
        private async void OnShowContents()
        {
            HashSet<string> items = GetFoldersAndFiles();
            if (items.Count > 0)
            {
                // Paths are joined with "::" into a single value next to the "collection" marker.
                // For example, two files "/a/x.wav" and "/b/y.wav" give "/a/x.wav::/b/y.wav".
                await ResultsViewModel.Instance.DoSearchWithExtraField(elvezo.Model.Enum.PeekItemType.Filepath, new string[] { "collection", string.Join("::", items) });
            }
        }

        /// <summary>
        /// Sets IsShowHide to true on every CollectionFileItem in this subtree, including nested
        /// folders, then saves once at the end.
        /// </summary>
        private void OnMarkAsUnTransfered()
        {
            Stack<IChildItemBase> stackNode = new Stack<IChildItemBase>();
            stackNode.Push(this);

            while (stackNode.Count > 0)
            {
                IChildItemBase currentNode = stackNode.Pop();

                CollectionFileItem? fileItem = currentNode as CollectionFileItem;
                if (fileItem != null)
                {
                    // Folders pass through unchanged. Only file entries are flagged.
                    fileItem.IsShowHide = true;
                }

                // Children of file entries are pushed as well, so the walk does not assume that
                // files are leaves.
                foreach (IChildItemBase childNode in currentNode.Children)
                {
                    stackNode.Push(childNode);
                }
            }

            Save();
        }

        /// <summary>
        /// Removes file entries whose FullPath does not exist on disk and returns how many were
        /// removed. The caller handles saving; this method does not call Save.
        /// </summary>
        public int RemoveOfflineMedia()
        {
            int count = 0;
            Stack<IChildItemBase> stackNode = new Stack<IChildItemBase>();
            stackNode.Push(this);

            while (stackNode.Count > 0)
            {
                IChildItemBase currentNode = stackNode.Pop();
                CollectionFileItem? fileItem = currentNode as CollectionFileItem;
                if (fileItem != null)
                {
                    // An entry is kept if its file exists, if its path starts with "http" in any
                    // letter case, or if Encryption.IsEncrypt accepts the path. An entry with an
                    // empty FullPath fails File.Exists and is removed unless one of the other two
                    // checks keeps it.
                    if (!File.Exists(fileItem.FullPath)
                            && !fileItem.FullPath.ToLower().StartsWith("http")
                            && !Encryption.IsEncrypt(fileItem.FullPath))
                    {

                        // The parent pushed all of its children onto the stack before any of them
                        // is popped, so removing one from the parent's list does not disturb a
                        // running foreach. Entries whose Owner is not a folder are left in place
                        // and not counted.
                        CollectionFolderItem? f = fileItem.Owner as CollectionFolderItem;
                        if (f != null)
                        {
                            f.Children.Remove(fileItem);
                            count++;
                        }
                    }
                }

                foreach (IChildItemBase childNode in currentNode.Children)
                {
                    stackNode.Push(childNode);
                }
            }

            return count;
        }

        /// <summary>
        /// Collects a de-duplicated set of file paths from this subtree, depth-first. Folders
        /// contribute no path of their own.
        /// </summary>
        public HashSet<string> GetFoldersAndFiles()
        {
            HashSet<string> folderFiles = new HashSet<string>();
            Stack<IChildItemBase> stackNode = new Stack<IChildItemBase>();
            stackNode.Push(this);

            while (stackNode.Count > 0)
            {
                IChildItemBase currentNode = stackNode.Pop();
                CollectionFileItem? fileItem = currentNode as CollectionFileItem;
                if (fileItem != null)
                {
                    // Entries with IsCloudPacks equal to 2 are skipped before any path is read.
                    // Because continue also bypasses the push loop, their children are not visited
                    // either.
                    if (fileItem.IsCloudPacks == 2) { continue; }

                    // Paths that Encryption.IsEncrypt accepts are added as-is on macOS. On other
                    // systems they are combined with the entry's Title.
                    if (Encryption.IsEncrypt(fileItem.FullPath))
                    {
                        if (Utils.IsMacOS())
                        {
                            if (!folderFiles.Contains(fileItem.FullPath))
                            {
                                folderFiles.Add(fileItem.FullPath);
                            }
                        }
                        else
                        {
                            // Example: FullPath "C:\lib\pack" with Title "kick.wav" gives
                            // "C:\lib\pack\kick.wav". The HashSet then drops any repeat of that
                            // combined value.
                            string decryptFile = Path.Combine(fileItem.FullPath, fileItem.Title);
                            if (!folderFiles.Contains(decryptFile))
                            {
                                folderFiles.Add(decryptFile);
                            }
                        }
                    }
                    else
                    {
                        if (!folderFiles.Contains(fileItem.FullPath))
                        {
                            folderFiles.Add(fileItem.FullPath);
                        }
                    }
                }

                foreach (IChildItemBase childNode in currentNode.Children)
                {
                    stackNode.Push(childNode);
                }
            }

            return folderFiles;
        }

        /// <summary>
        /// Lists this node and every descendant in stack order. Each node precedes its children,
        /// and siblings come out last-first: children A and B, with A1 under A, give [this, B, A,
        /// A1].
        /// </summary>
        public List<IChildItemBase> GetFolderAndFileItems()
        {
            List<IChildItemBase> folderFiles = new List<IChildItemBase>();
            Stack<IChildItemBase> stackNode = new Stack<IChildItemBase>();
            stackNode.Push(this);

            while (stackNode.Count > 0)
            {
                IChildItemBase currentNode = stackNode.Pop();
                folderFiles.Add(currentNode);

                foreach (IChildItemBase childNode in currentNode.Children)
                {
                    stackNode.Push(childNode);
                }
            }

            return folderFiles;
        }

        /// <summary>
        /// Asks for confirmation only when the folder has children. An empty folder is removed at
        /// once and reported through SetMark instead.
        /// </summary>
        private async void OnRemoveFolder()
        {
            // Checked before removal so that the same flag later decides whether the mark message
            // is shown.
            bool isShowMsg = Children.Count > 0;
            if (isShowMsg)
            {
                ContentDialogResult result = await Utils.ShowQuestion("Do you want to Remove the '" + Title + "' Folder?",
                    "This action can't be undone");

                if (result != ContentDialogResult.Primary)
                {
                    return;
                }
            }

            // A root parent and a folder parent are handled separately. If Owner is neither type,
            // nothing is removed but Save still runs.
            CollectionRoot? owner = Owner as CollectionRoot;
            if (owner != null)
            {
                owner.Children.Remove(this);
            }
            else
            {
                CollectionFolderItem? ownerFolder = Owner as CollectionFolderItem;
                if (ownerFolder != null)
                {
                    ownerFolder.Children.Remove(this);
                    // The former parent's IsEnabledText follows whether it still has any children
                    // after the removal.
                    ownerFolder.IsEnabledText = ownerFolder.Children.Count > 0;
                }
            }

            if (!isShowMsg)
            {
                Utils.SetMark("Removed a Collection Folder!");
            }

            // Save climbs from this item's Owner reference. It runs after the removal, so the
            // saved root no longer lists this folder.
            Save();
        }

        /// <summary>
        /// Adds a new empty subfolder with the first free "Sub Folder NN" title, places it before
        /// the first file entry, expands this folder and saves.
        /// </summary>
        private void OnAddFolder()
        {
            // Playback is paused before the tree changes.
            MainWindowViewModel.Instance.soundPlayer.Pause();

            // Counts up from 01 until IsExistsTitle rejects a name. If "Sub Folder 01" and "Sub
            // Folder 02" exist, the result is "Sub Folder 03". Format D2 pads only to two digits,
            // so 100 prints as "Sub Folder 100".
            int index = 1;
            string folderTitle = string.Format("Sub Folder {0}", index.ToString("D2"));
            while (IsExistsTitle(folderTitle))
            {
                index++;
                folderTitle = string.Format("Sub Folder {0}", index.ToString("D2"));
            }

            NewFolderName = folderTitle;
            CollectionFolderItem collectionSubFolder = new CollectionFolderItem()
            {
                Id = Guid.NewGuid().ToString(),
                Title = folderTitle,
                IsShowHide = true,
                FontSize = FontSize,
                Owner = this
            };

            // Inserting at the first file's index keeps subfolders above files. With no file
            // entries, the index is -1 and the folder is appended at the end.
            index = FindFirstSoundItemIndex();
            if (index == -1)
            {
                Children.Add(collectionSubFolder);
            }
            else
            {
                Children.Insert(index, collectionSubFolder);
            }

            Expand();
            IsEnabledText = Children.Count > 0;
            Save();
        }

        /// <summary>
        /// Returns the position of the first CollectionFileItem in Children, or -1 when there is
        /// none. IndexOf runs only once, because the loop breaks on the first match.
        /// </summary>
        private int FindFirstSoundItemIndex()
        {
            int index = -1;
            foreach (IChildItemBase child in Children)
            {
                if (child is CollectionFileItem)
                {
                    index = Children.IndexOf(child);
                    break;
                }
            }

            return index;
        }

        /// <summary>
        /// Appends the sounds currently selected in ResultsViewModel as file entries. count is used
        /// only for the summary message. Entries judged to be already present are tallied in
        /// existCount instead of being added.
        /// </summary>
        public void AddFiles(int count)
        {
            int existCount = 0;
            // Three kinds of sound are handled: PSESoundViewModel and SESSoundViewModel become
            // entries with encrypted ids and an empty FullPath, and all others become path-based
            // entries.
            foreach (SoundViewModel svm in ResultsViewModel.Instance.SelectedSounds)
            {
                PSESoundViewModel? psvm = svm as PSESoundViewModel;
                if (psvm != null)
                {
                    // This is a duplicate test: a sound counts as existing when some child's Id
                    // equals its qId.
                    CollectionFileItem? isExist = Children
                    .Where(x =>
                    {
                        CollectionFileItem? f = x as CollectionFileItem;
                        return f != null && f.Id == psvm.qId;
                    })
                    .FirstOrDefault() as CollectionFileItem;
                    if (isExist != null)
                    {
                        existCount++;
                    }
                    else
                    {
                        // Every nullable metadata field is read through .Value, so each selected
                        // sound must carry length, channels, sample rate, bit depth and sync
                        // point. A missing value throws InvalidOperationException before anything
                        // is added for that sound.
                        CollectionFileItem fileItem = new CollectionFileItem
                        {
                            Id = Guid.NewGuid().ToString(),
                            SoundId = Encryption.Encrypt(psvm.qId, LicenseWindowViewModel.Instance.LoginId),
                            PSELibId = Encryption.Encrypt(psvm.unique_id, LicenseWindowViewModel.Instance.LoginId),
                            Title = Path.GetFileName(svm.filename),
                            IsShowHide = true,
                            FontSize = FontSize,
                            FullPath = "",
                            Owner = this,
                            Length = svm.length.Value,
                            Channels = svm.channels.Value,
                            Desc = svm.description,
                            Cat = svm.category,
                            SubCat = svm.subcategory,
                            Sample = (int)svm.sample_rate.Value,
                            Bit = (int)svm.bit_depth.Value,
                            Comments = svm.comments,
                            Sync = svm.sync_point.Value,
                            IsSplit = 0,
                            IsCloudPacks = (int)svm.is_cloudpack,
                            IsStrata = svm.is_strata != false ? 1 : 0,
                            IsStayingOnSelect = false
                        };

                        Children.Add(fileItem);
                    }
                }
                else
                {
                    SESSoundViewModel? ssvm = svm as SESSoundViewModel;
                    if (ssvm != null)
                    {
                        // Same rule as the PSE branch: a child whose Id equals the sound's qId
                        // counts as existing.
                        CollectionFileItem? isExist = Children
                        .Where(x =>
                        {
                            CollectionFileItem? f = x as CollectionFileItem;
                            return f != null && f.Id == ssvm.qId;
                        })
                        .FirstOrDefault() as CollectionFileItem;

                        if (isExist != null)
                        {
                            existCount++;
                        }
                        else
                        {
                            CollectionFileItem fileItem = new CollectionFileItem
                            {
                                Id = Guid.NewGuid().ToString(),
                                SoundId = Encryption.Encrypt(ssvm.qId, LicenseWindowViewModel.Instance.LoginId),
                                PSELibId = Encryption.Encrypt(ssvm.unique_id, LicenseWindowViewModel.Instance.LoginId),
                                Title = Path.GetFileName(svm.filename),
                                IsShowHide = true,
                                FontSize = FontSize,
                                FullPath = "",
                                Owner = this,
                                Length = svm.length.Value,
                                Channels = svm.channels.Value,
                                Desc = svm.description,
                                Cat = svm.category,
                                SubCat = svm.subcategory,
                                Sample = (int)svm.sample_rate.Value,
                                Bit = (int)svm.bit_depth.Value,
                                Comments = svm.comments,
                                Sync = svm.sync_point.Value,
                                IsSplit = 0,
                                IsCloudPacks = (int)svm.is_cloudpack,
                                IsStrata = svm.is_strata != false ? 1 : 0,
                                IsStayingOnSelect = false
                            };

                            Children.Add(fileItem);
                        }
                    }
                    else
                    {
                        // An is_split value of -2 adds the entries of SplitSounds in place of the
                        // sound itself. Any other value adds the sound directly, with its own
                        // is_split stored in IsSplit.
                        if (svm.is_split != -2)
                        {
                            string fileName = Path.GetFileName(svm.filename);
                            string fullPath = svm.GetFullPathWithoutRemapping();
                            // Path-based entries are treated as duplicates when both the
                            // unremapped FullPath and the file name match. The same file under a
                            // different title is added again.
                            if (Children.Count > 0 && Children.Where(x =>
                            {
                                CollectionFileItem? f = x as CollectionFileItem;
                                return f != null && f.FullPath == fullPath && f.Title == fileName;
                            }).FirstOrDefault() != null)
                            {
                                existCount++;
                            }
                            else
                            {
                                CollectionFileItem fileItem = new CollectionFileItem
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    Title = Path.GetFileName(svm.filename),
                                    IsShowHide = true,
                                    FontSize = FontSize,
                                    FullPath = fullPath,
                                    Owner = this,
                                    Length = svm.length.Value,
                                    Channels = svm.channels.Value,
                                    Desc = svm.description,
                                    Cat = svm.category,
                                    SubCat = svm.subcategory,
                                    Sample = (int)svm.sample_rate.Value,
                                    Bit = (int)svm.bit_depth.Value,
                                    Comments = svm.comments,
                                    Sync = svm.sync_point.Value,
                                    IsSplit = (int)svm.is_split.Value,
                                    IsCloudPacks = (int)svm.is_cloudpack,
                                    IsStrata = svm.is_strata != false ? 1 : 0,
                                    IsStayingOnSelect = false
                                };

                                Children.Add(fileItem);
                            }
                        }
                        else
                        {
                            //Split
                            foreach (SoundViewModel splitSvm in svm.SplitSounds)
                            {
                                // Each split entry is checked and added on its own, and each one
                                // found already present adds one to existCount.
                                string fileName = Path.GetFileName(splitSvm.filename);
                                string fullPath = splitSvm.GetFullPathWithoutRemapping();
                                if (Children.Count > 0 && Children.Where(x =>
                                {
                                    CollectionFileItem? f = x as CollectionFileItem;
                                    return f != null && f.FullPath == fullPath && f.Title == fileName;
                                }).FirstOrDefault() != null)
                                {
                                    existCount++;
                                }
                                else
                                {
                                    CollectionFileItem fileItem = new CollectionFileItem
                                    {
                                        Id = Guid.NewGuid().ToString(),
                                        Title = Path.GetFileName(splitSvm.filename),
                                        IsShowHide = true,
                                        FontSize = FontSize,
                                        FullPath = fullPath,
                                        Owner = this,
                                        Length = splitSvm.length.Value,
                                        Channels = splitSvm.channels.Value,
                                        Desc = splitSvm.description,
                                        Cat = splitSvm.category,
                                        SubCat = splitSvm.subcategory,
                                        Sample = (int)splitSvm.sample_rate.Value,
                                        Bit = (int)splitSvm.bit_depth.Value,
                                        Comments = splitSvm.comments,
                                        Sync = splitSvm.sync_point.Value,
                                        IsSplit = (int)splitSvm.is_split.Value,
                                        IsCloudPacks = (int)splitSvm.is_cloudpack,
                                        IsStrata = splitSvm.is_strata != false ? 1 : 0,
                                        IsStayingOnSelect = false
                                    };

                                    Children.Add(fileItem);
                                }
                            }
                        }
                    }
                }
            }

            // IsEnabledText is refreshed once, after all additions, to reflect whether the folder
            // now has children.
            IsEnabledText = Children.Count > 0;
            Save();
            // A single save and a single message cover the whole batch.
            SetMark(count, existCount);
        }

        /// <summary>
        /// Reports count minus existCount, with the plural suffix chosen from count. Example: count
        /// 4, existCount 1 gives "3 Files added to 'Foley'".
        /// </summary>
        private void SetMark(int count, int existCount)
        {
            string pluralize = count == 1 ? "" : "s";
            Utils.SetMark($"{count - existCount} File{pluralize} added to '{Title}'");
        }

        /// <summary>
        /// Same conversion as AddFiles(int) but places entries around cfile. isTop inserts at
        /// cfile's index, and false inserts just after it or appends when cfile is last.
        /// </summary>
        public void AddFiles(CollectionFileItem cfile, int count, bool isTop = true)
        {
            // Read once before the loop. Later insertions shift cfile but do not update index, so
            // each new entry lands at the same position.
            int index = Children.IndexOf(cfile);
            int existCount = 0;
            foreach (SoundViewModel svm in ResultsViewModel.Instance.SelectedSounds)
            {
                PSESoundViewModel? psvm = svm as PSESoundViewModel;
                if (psvm != null)
                {
                    CollectionFileItem fileItem = new CollectionFileItem
                    {
                        Id = Guid.NewGuid().ToString(),
                        SoundId = Encryption.Encrypt(psvm.qId, LicenseWindowViewModel.Instance.LoginId),
                        PSELibId = Encryption.Encrypt(psvm.unique_id, LicenseWindowViewModel.Instance.LoginId),
                        Title = Path.GetFileName(svm.filename),
                        IsShowHide = true,
                        FontSize = FontSize,
                        FullPath = "",
                        Owner = this,
                        Length = svm.length.Value,
                        Channels = svm.channels.Value,
                        Desc = svm.description,
                        Cat = svm.category,
                        SubCat = svm.subcategory,
                        Sample = (int)svm.sample_rate.Value,
                        Bit = (int)svm.bit_depth.Value,
                        Comments = svm.comments,
                        Sync = svm.sync_point.Value,
                        IsSplit = 0,
                        IsCloudPacks = (int)svm.is_cloudpack,
                        IsStrata = svm.is_strata != false ? 1 : 0,
                        IsStayingOnSelect = false
                    };

                    CollectionFileItem? isExist = Children
                    .Where(x =>
                    {
                        CollectionFileItem? f = x as CollectionFileItem;
                        return f != null && f.Id == fileItem.Id;
                    })
                    .FirstOrDefault() as CollectionFileItem;

                    if (isExist != null)
                    {
                        existCount++;
                    }
                    else
                    {
                        // Repeated inserts at one index reverse the selection: with A then B
                        // inserted at index 2, B ends at 2, A at 3, and cfile at 4.
                        if (isTop)
                        {
                            Children.Insert(index, fileItem);
                        }
                        else
                        {
                            //Bottom
                            if (index + 1 >= Children.Count)
                            {
                                // Appends when cfile is the last child. Otherwise the entry goes
                                // at index+1, so successive bottom inserts also end up in reverse
                                // selection order.
                                Children.Add(fileItem);
                            }
                            else
                            {
                                Children.Insert(index + 1, fileItem);
                            }
                        }
                    }
                }
                else
                {
                    SESSoundViewModel? ssm = svm as SESSoundViewModel;
                    if (ssm != null)
                    {

                        CollectionFileItem fileItem = new CollectionFileItem
                        {
                            Id = Guid.NewGuid().ToString(),
                            SoundId = Encryption.Encrypt(ssm.qId, LicenseWindowViewModel.Instance.LoginId),
                            PSELibId = Encryption.Encrypt(ssm.unique_id, LicenseWindowViewModel.Instance.LoginId),
                            Title = Path.GetFileName(svm.filename),
                            IsShowHide = true,
                            FontSize = FontSize,
                            FullPath = "",
                            Owner = this,
                            Length = svm.length.Value,
                            Channels = svm.channels.Value,
                            Desc = svm.description,
                            Cat = svm.category,
                            SubCat = svm.subcategory,
                            Sample = (int)svm.sample_rate.Value,
                            Bit = (int)svm.bit_depth.Value,
                            Comments = svm.comments,
                            Sync = svm.sync_point.Value,
                            IsSplit = 0,
                            IsCloudPacks = (int)svm.is_cloudpack,
                            IsStrata = svm.is_strata != false ? 1 : 0,
                            IsStayingOnSelect = false
                        };

                        CollectionFileItem? isExist = Children
                        .Where(x =>
                        {
                            CollectionFileItem? f = x as CollectionFileItem;
                            return f != null && f.Id == fileItem.Id;
                        })
                        .FirstOrDefault() as CollectionFileItem;

                        if (isExist != null)
                        {
                            existCount++;
                        }
                        else
                        {
                            if (isTop)
                            {
                                Children.Insert(index, fileItem);
                            }
                            else
                            {
                                //Bottom
                                if (index + 1 >= Children.Count)
                                {
                                    Children.Add(fileItem);
                                }
                                else
                                {
                                    Children.Insert(index + 1, fileItem);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Path-based entries here count as duplicates on FullPath alone, unlike
                        // AddFiles(int), which also compares the file name.
                        if (svm.is_split != -2)
                        {
                            CollectionFileItem fileItem = new CollectionFileItem
                            {
                                Id = Guid.NewGuid().ToString(),
                                Title = Path.GetFileName(svm.filename),
                                IsShowHide = true,
                                FontSize = FontSize,
                                FullPath = svm.GetFullPathWithoutRemapping(),
                                Owner = this,
                                Length = svm.length.Value,
                                Channels = svm.channels.Value,
                                Desc = svm.description,
                                Cat = svm.category,
                                SubCat = svm.subcategory,
                                Sample = (int)svm.sample_rate.Value,
                                Bit = (int)svm.bit_depth.Value,
                                Comments = svm.comments,
                                Sync = svm.sync_point.Value,
                                IsSplit = (int)svm.is_split.Value,
                                IsCloudPacks = (int)svm.is_cloudpack,
                                IsStrata = svm.is_strata != false ? 1 : 0,
                                IsStayingOnSelect = false
                            };

                            CollectionFileItem? isExist = Children
                            .Where(x =>
                            {
                                CollectionFileItem? f = x as CollectionFileItem;
                                return f != null && f.FullPath == fileItem.FullPath;
                            })
                            .FirstOrDefault() as CollectionFileItem;

                            if (isExist != null)
                            {
                                existCount++;
                            }
                            else
                            {
                                if (isTop)
                                {
                                    Children.Insert(index, fileItem);
                                }
                                else
                                {
                                    //Bottom
                                    if (index + 1 >= Children.Count)
                                    {
                                        Children.Add(fileItem);
                                    }
                                    else
                                    {
                                        Children.Insert(index + 1, fileItem);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //Split
                            foreach (SoundViewModel splitSvm in svm.SplitSounds)
                            {
                                // Each split entry gets its own duplicate check against FullPath
                                // and is placed with the same top or bottom rule.
                                CollectionFileItem fileItem = new CollectionFileItem
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    Title = Path.GetFileName(splitSvm.filename),
                                    IsShowHide = true,
                                    FontSize = FontSize,
                                    FullPath = splitSvm.GetFullPathWithoutRemapping(),
                                    Owner = this,
                                    Length = splitSvm.length.Value,
                                    Channels = splitSvm.channels.Value,
                                    Desc = splitSvm.description,
                                    Cat = splitSvm.category,
                                    SubCat = splitSvm.subcategory,
                                    Sample = (int)splitSvm.sample_rate.Value,
                                    Bit = (int)splitSvm.bit_depth.Value,
                                    Comments = splitSvm.comments,
                                    Sync = splitSvm.sync_point.Value,
                                    IsSplit = (int)splitSvm.is_split.Value,
                                    IsCloudPacks = (int)splitSvm.is_cloudpack,
                                    IsStrata = splitSvm.is_strata != false ? 1 : 0,
                                    IsStayingOnSelect = false
                                };

                                CollectionFileItem? isExist = Children
                                .Where(x =>
                                {
                                    CollectionFileItem? f = x as CollectionFileItem;
                                    return f != null && f.FullPath == fileItem.FullPath;
                                })
                                .FirstOrDefault() as CollectionFileItem;

                                if (isExist != null)
                                {
                                    existCount++;
                                }
                                else
                                {
                                    if (isTop)
                                    {
                                        Children.Insert(index, fileItem);
                                    }
                                    else
                                    {
                                        //Bottom
                                        if (index + 1 >= Children.Count)
                                        {
                                            Children.Add(fileItem);
                                        }
                                        else
                                        {
                                            Children.Insert(index + 1, fileItem);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // After the batch: refresh IsEnabledText, save once, and report through the shared
            // SetMark.
            IsEnabledText = Children.Count > 0;
            Save();
            SetMark(count, existCount);
        }

        /// <summary>
        /// Required by IEditableObject. Both BeginEdit and CancelEdit are empty, and only EndEdit
        /// does work.
        /// </summary>
        public void BeginEdit()
        {
        }

        public void CancelEdit()
        {
        }

        /// <summary>
        /// Finalises a title edit: refreshes IsEnabledText, replaces characters that the platform
        /// forbids in file names, then saves.
        /// </summary>
        public void EndEdit()
        {
            IsEnabledText = Children.Count > 0;

            // The set comes from the running platform. '/' is in it everywhere, so "Kicks/Snares"
            // becomes "Kicks_Snares". Windows also replaces characters such as ':' and '?'.
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            if (invalidChars.Length > 0)
            {
                string result = Title;
                foreach (char invChar in invalidChars)
                {
                    result = result.Replace(invChar, '_');
                }

                Title = result;
            }

            Save();
        }

        /// <summary>
        /// Persists by delegation: climbs the Owner chain from this folder to the first
        /// CollectionRoot and calls its Save. The folder stores nothing by itself.
        /// </summary>
        public void Save()
        {
            IChildItemBase? owner = Owner;
            while (owner is not CollectionRoot)
            {
                owner = owner.Owner;
            }

            CollectionRoot? collectionRroot = owner as CollectionRoot;
            if (collectionRroot != null)
            {
                collectionRroot.Save();
            }
        }
    }
}

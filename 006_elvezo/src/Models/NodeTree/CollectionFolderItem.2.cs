/*
 * A tree node for a folder inside a collection tree, holding child folders and sound files in its
 * Children list and exposing commands to add, remove or sort subfolders, mark files, search their
 * contents and promote the folder to a root collection. Files come from the sounds currently
 * selected in ResultsViewModel and are turned into CollectionFileItem children, either appended or
 * placed next to an existing file. The drop-line brushes follow the top and bottom border flags so
 * the view can show where a dragged item would land. Every change that alters the tree ends by
 * calling Save, which climbs the Owner chain to the nearest CollectionRoot and saves that root.
 * The node's IsExpanded state is copied into the attached Model whenever it changes.
 */
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Model.Enum;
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
using System.Windows.Input;

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// Folder node that can itself contain folders and files; it implements IEditableObject so an
    /// inline rename in the tree ends with EndEdit, which cleans the title and saves.
    /// </summary>
    public class CollectionFolderItem : ParentItemBase, IFolderItem, IEditableObject
    {
        /// <summary>
        /// Set while a dragged item hovers below this folder; its setter also refreshes
        /// BottomDropLineBrush.
        /// </summary>
        private bool                  _IsVisibleBottomBorder;
        /// <summary>
        /// Set while a dragged item hovers above this folder; its setter also refreshes
        /// TopDropLineBrush.
        /// </summary>
        private bool                  _IsVisibleTopBorder;
        /// <summary>
        /// Flag for the main border around the row; unlike the other two border flags it changes no
        /// brush.
        /// </summary>
        private bool                  _IsVisibleMainBorder;
        /// <summary>
        /// Backing collection model; when it is not null it receives this node's IsExpanded value
        /// through the PropertyChanged handler.
        /// </summary>
        public FolderCollection       Model;
        /// <summary>
        /// Holds the last name OnAddFolder generated, such as "Sub Folder 01"; it is written before
        /// the new child is created.
        /// </summary>
        public string                 NewFolderName        = "";
        /// <summary>
        /// Backing field for TopDropLineBrush, filled from the theme by ShowTopDropLine.
        /// </summary>
        private SolidColorBrush       _TopDropLineBrush;
        /// <summary>
        /// Backing field for BottomDropLineBrush, filled from the theme by ShowBottomDropLine.
        /// </summary>
        private SolidColorBrush       _BottomDropLineBrush;

        public bool IsVisibleBottomBorder
        {
            set
            {
                // RaiseAndSetIfChanged raises PropertyChanged only when the value differs, but the
                // brush refresh below runs on every set, even a repeated one.
                this.RaiseAndSetIfChanged(ref this._IsVisibleBottomBorder, value);

                // True picks the accent colour for the line and false picks the tertiary
                // background colour, so the line disappears into the background.
                this.ShowBottomDropLine(value);
            }
            get => this._IsVisibleBottomBorder;
        }

        public bool IsVisibleTopBorder
        {
            set
            {
                this.RaiseAndSetIfChanged(ref this._IsVisibleTopBorder, value);

                // Same pairing as the bottom border: the flag decides which theme colour the top
                // line uses.
                this.ShowTopDropLine(value);
            }
            get => this._IsVisibleTopBorder;
        }

        public bool IsVisibleMainBorder
        {
            set => this.RaiseAndSetIfChanged(ref this._IsVisibleMainBorder, value);
            get => this._IsVisibleMainBorder;
        }

        /// <summary>
        /// Bound by the view to draw the line above the row; it is reassigned only when a theme
        /// lookup yields a brush.
        /// </summary>
        public SolidColorBrush TopDropLineBrush
        {
            set => this.RaiseAndSetIfChanged(ref this._TopDropLineBrush, value);
            get => this._TopDropLineBrush;
        }

        /// <summary>
        /// Bound by the view to draw the line below the row; it is left unchanged when the theme
        /// key is missing or has another type.
        /// </summary>
        public SolidColorBrush BottomDropLineBrush
        {
            set => this.RaiseAndSetIfChanged(ref this._BottomDropLineBrush, value);
            get => this._BottomDropLineBrush;
        }

        /// <summary>
        /// Each command wraps a private handler through ReactiveCommand.Create, so the handlers run
        /// only when the bound UI element triggers them.
        /// </summary>
        public ICommand AddFolderCommand { get; }

        public ICommand RemoveFolderCommand { get; }

        public ICommand MarkAsUnTransferedCommand { get; }

        public ICommand ShowContentsCommand { get; }

        public ICommand MakeRootCollectionCommand { get; }

        public ICommand SortFolderCommand { get; }

        public CollectionFolderItem()
        {
            // Commands are built once here; the getters have no setter, so these instances stay
            // for the node's lifetime.
            this.AddFolderCommand         = ReactiveCommand.Create(this.OnAddFolder);
            this.RemoveFolderCommand      = ReactiveCommand.Create(this.OnRemoveFolder);
            this.MarkAsUnTransferedCommand = ReactiveCommand.Create(this.OnMarkAsUnTransfered);
            this.ShowContentsCommand       = ReactiveCommand.Create(this.OnShowContents);
            this.MakeRootCollectionCommand = ReactiveCommand.Create(this.OnMakeRootCollection);
            this.SortFolderCommand        = ReactiveCommand.Create(this.OnSortFolder);

            // The node listens to its own PropertyChanged so that expanding or collapsing it in
            // the tree also updates the backing Model.
            PropertyChanged += this.CollectionFolderItem_PropertyChanged;
        }

        /// <summary>
        /// Copies IsExpanded in one direction only, from the node to Model; the inequality test
        /// skips writes when both already agree.
        /// </summary>
        private void CollectionFolderItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsExpanded))
            {
                if (this.Model != null && this.Model.IsExpanded != this.IsExpanded)
                {
                    this.Model.IsExpanded = this.IsExpanded;
                }
            }
        }

        /// <summary>
        /// Public entry point; starts the recursive walk at this folder and passes the old-to-new
        /// name map down unchanged.
        /// </summary>
        public void RenameFiles(Dictionary<string, string> oldNewFiles)
        {
            this.RenameFiles(this, oldNewFiles);
        }

        /// <summary>
        /// Recursive walk: each file child renames itself through CollectionFileItem.RenameFiles,
        /// folder children are walked in turn, and children of any other type are skipped; a null
        /// folder ends the branch at once.
        /// </summary>
        private void RenameFiles(CollectionFolderItem folderItem, Dictionary<string, string> oldNewFiles)
        {
            if (folderItem == null)
            {
                return;
            }

            foreach (IChildItemBase child in folderItem.Children)
            {
                if (child is CollectionFileItem file)
                {
                    file.RenameFiles(oldNewFiles);
                }
                else
                {
                    if (child is CollectionFolderItem temp)
                    {
                        // Recursion depth equals folder nesting depth, since every nested
                        // CollectionFolderItem adds one call frame.
                        this.RenameFiles(temp, oldNewFiles);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the top drop-line brush from the theme. A theme value may be a SolidColorBrush,
        /// which is used as is, or a Color, which is wrapped in a new brush; any other result
        /// leaves the brush as it was.
        /// </summary>
        private void ShowTopDropLine(bool isShow)
        {
            SolidColorBrush? brush = null;

            if (isShow)
            {
                // Shown state uses the accent colour so the insertion point stands out.
                if (elvezoTheme.Instance.TryGetValue("SystemAccentColor", out object? forColor))
                {
                    if (forColor is SolidColorBrush solidColorBrush)
                    {
                        brush = solidColorBrush;
                    }
                    else if (forColor is Color color)
                    {
                        brush = new SolidColorBrush(color);
                    }
                }
            }
            else
            {
                // Hidden state uses the tertiary background colour rather than null, so the line
                // keeps its space but blends in.
                if (elvezoTheme.Instance.TryGetValue("SolidBackgroundFillColorTertiary", out object? forColor))
                {
                    if (forColor is SolidColorBrush solidColorBrush)
                    {
                        brush = solidColorBrush;
                    }
                    else if (forColor is Color color)
                    {
                        brush = new SolidColorBrush(color);
                    }
                }
            }

            // Skipping null keeps the previous brush when neither lookup produced one, rather than
            // clearing the binding.
            if (brush != null)
            {
                this.TopDropLineBrush = brush;
            }
        }

        /// <summary>
        /// Mirror of ShowTopDropLine for the line below the row, with the same theme keys and the
        /// same brush-or-Color handling.
        /// </summary>
        private void ShowBottomDropLine(bool isShow)
        {
            SolidColorBrush? brush = null;

            if (isShow)
            {
                if (elvezoTheme.Instance.TryGetValue("SystemAccentColor", out object? forColor))
                {
                    if (forColor is SolidColorBrush solidColorBrush)
                    {
                        brush = solidColorBrush;
                    }
                    else if (forColor is Color color)
                    {
                        brush = new SolidColorBrush(color);
                    }
                }
            }
            else
            {
                if (elvezoTheme.Instance.TryGetValue("SolidBackgroundFillColorTertiary", out object? forColor))
                {
                    if (forColor is SolidColorBrush solidColorBrush)
                    {
                        brush = solidColorBrush;
                    }
                    else if (forColor is Color color)
                    {
                        brush = new SolidColorBrush(color);
                    }
                }
            }
            // As for the top line, the property is only reassigned when a brush was found.
            if (brush != null)
            {
                this.BottomDropLineBrush = brush;
            }
        }

        /// <summary>
        /// Moves this folder out of its current parent and places it under a newly made
        /// CollectionRoot that is a direct child of the enclosing CollectionModel. The new root
        /// takes this folder's title and font size.
        /// </summary>
        private void OnMakeRootCollection()
        {
            IChildItemBase? parentItem = this.Owner;
            // The Owner chain must reach a CollectionModel; if an Owner on the way is null,
            // reading parentItem.Owner throws a NullReferenceException.
            while (parentItem is not CollectionModel)
            {
                parentItem = parentItem.Owner;
            }
            if (parentItem is CollectionModel parentCollection)
            {
                // Title match is exact string equality against the model's direct children, so
                // "Drums" and "drums" do not clash, and the move stops when any child has the same
                // title.
                IChildItemBase? root = parentCollection.Children.Where(x => x.Title == this.Title).FirstOrDefault();
                if (root != null)
                {
                    Utils.ShowInfoMessage(LogEventType.Warning, $"Found the Root Collection with '{this.Title}'!", "Please Rename this Folder or Root Collectin");

                    return;
                }
                else
                {
                    if (this.Owner != null)
                    {
                        // The folder is detached before the new root is built, so it is never a
                        // child of two parents at once.
                        this.Owner.Children.Remove(this);
                    }
                }

                // The new root gets a fresh Guid Id and an empty Children list that this folder is
                // added to just below.
                CollectionRoot newFolder = new CollectionRoot
                {
                    Id                 = Guid.NewGuid().ToString(),
                    Title              = this.Title,
                    Children           = new ObservableCollection<IChildItemBase>(),
                    FontSize           = this.FontSize,
                    Owner              = parentCollection,
                    RemoveCollectionTitle = $"Remove Collection Named '{this.Title}'"
                };

                parentCollection.Children.Add(newFolder);
                newFolder.Children.Add(this);

                // Collapsing and then expanding the new root makes the tree redraw it with its new
                // child visible.
                newFolder.Collapse();
                newFolder.Expand();

                Utils.ShowInfoMessage(LogEventType.Information, $"Moved '{this.Title}' Folder to Root Collection Successfuly");

                // Both saves run: this.Save climbs from this folder's Owner, and newFolder.Save
                // saves the new root itself.
                this.Save();
                newFolder.Save();
            }
        }

        /// <summary>
        /// Rebuilds Children with all subfolders first and then all files, each group ordered by
        /// Title with the default string comparer. Children that are neither folders nor files are
        /// not kept.
        /// </summary>
        private void OnSortFolder()
        {
            // OrderBy is a stable sort, so items with equal titles keep their relative order.
            List<IChildItemBase> folders = this.Children.Where(x => x is CollectionFolderItem).OrderBy(x => x.Title).ToList();
            List<IChildItemBase> files   = this.Children.Where(x => x is CollectionFileItem).OrderBy(x   => x.Title).ToList();

            // A new ObservableCollection replaces the old one, so views bound to Children pick up
            // the new list; for example [file B, folder Z, file A, folder C] becomes [folder C,
            // folder Z, file A, file B].
            this.Children = new ObservableCollection<IChildItemBase>(folders);
            foreach (IChildItemBase file in files)
            {
                this.Children.Add(file);
            }

            // Collapse then Expand refreshes the displayed subtree after the list was swapped.
            this.Collapse();
            this.Expand();
        }

        /// <summary>
        /// async void command handler: it collects every file path under this folder and sends them
        /// as one search query; an empty set sends no search at all.
        /// </summary>
        private async void OnShowContents()
        {
            HashSet<string> treeFolders = this.GetFoldersAndFiles();
            if (treeFolders.Count > 0)
            {
                // The extra field carries the label "collection" and the paths joined by "::", for
                // example two paths p1 and p2 become "p1::p2".
                await ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Collection, new string[] { "collection", string.Join("::", treeFolders) });
            }
        }

        /// <summary>
        /// Walks the whole subtree depth-first with an explicit stack and sets IsShowHide to true
        /// on every file found; folders are passed through but not changed, and one Save runs at
        /// the end.
        /// </summary>
        private void OnMarkAsUnTransfered()
        {
            Stack<IChildItemBase> items = new Stack<IChildItemBase>();
            items.Push(this);

            while (items.Count > 0)
            {
                IChildItemBase parent = items.Pop();
                if (parent is CollectionFileItem file)
                {
                    file.IsShowHide = true;
                }

                // Pushing every child, folders and files alike, reaches the whole subtree without
                // recursion.
                foreach (IChildItemBase child in parent.Children)
                {
                    items.Push(child);
                }
            }

            this.Save();
        }

        /// <summary>
        /// Deletes file entries under this folder whose media is no longer reachable and returns
        /// how many were removed. It does not call Save, so persisting the change is left to the
        /// caller.
        /// </summary>
        public int RemoveOfflineMedia()
        {
            int count = 0;

            Stack<IChildItemBase> items = new Stack<IChildItemBase>();
            items.Push(this);

            while (items.Count > 0)
            {
                IChildItemBase parent = items.Pop();
                if (parent is CollectionFileItem file)
                {
                    if (!File.Exists(file.FullPath) &&
                        !file.FullPath.ToLower().StartsWith("http") &&
                        !Encryption.IsEncrypt(file.FullPath))
                    {
                        // Only files whose Owner is a folder are removed and counted; a matching
                        // file owned by any other node type stays.
                        if (file.Owner is CollectionFolderItem folder)
                        {
                            // The removed file's parent was popped earlier and its children are
                            // already on the stack, so removing it here does not disturb the loop
                            // over that parent.
                            folder.Children.Remove(file);
                            count++;
                        }
                    }
                }

                foreach (IChildItemBase child in parent.Children)
                {
                    items.Push(child);
                }
            }

            return count;
        }

        /// <summary>
        /// Collects the paths of all files under this folder as a set, used as the search terms in
        /// OnShowContents; folders contribute no entry of their own.
        /// </summary>
        public HashSet<string> GetFoldersAndFiles()
        {
            HashSet<string> names = new HashSet<string>();

            Stack<IChildItemBase> items = new Stack<IChildItemBase>();
            items.Push(this);

            while (items.Count > 0)
            {
                IChildItemBase parent = items.Pop();
                if (parent is CollectionFileItem file)
                {
                    // Files with IsCloudPacks equal to 2 are skipped entirely; because continue
                    // also skips the push loop below, no child of such an item is visited.
                    if (file.IsCloudPacks == 2)
                    {
                        continue;
                    }

                    // Plain paths are added unchanged; the Contains test only guards the Add,
                    // which a HashSet would already ignore for a repeated path.
                    if (!Encryption.IsEncrypt(file.FullPath))
                    {
                        if (!names.Contains(file.FullPath))
                        {
                            names.Add(file.FullPath);
                        }
                    }
                    else
                    {
                        // Encrypted paths are used as they are on macOS, but on other platforms
                        // the title is appended as the last path segment.
                        if (elvezo.Helper.Utils.IsMacOS())
                        {
                            if (!names.Contains(file.FullPath))
                            {
                                names.Add(file.FullPath);
                            }
                        }
                        else
                        {
                            // For example FullPath "X" and Title "a.wav" give "X\a.wav" on Windows
                            // and "X/a.wav" on Linux, since Path.Combine uses the platform
                            // separator.
                            string path = Path.Combine(file.FullPath, file.Title);
                            if (!names.Contains(path))
                            {
                                names.Add(path);
                            }
                        }
                    }
                }

                foreach (IChildItemBase child in parent.Children)
                {
                    items.Push(child);
                }
            }

            return names;
        }

        /// <summary>
        /// Returns this folder and every descendant as a flat list, with this node first. Because
        /// the stack pops the last pushed child first, siblings come out in reverse: children [A,
        /// B] give [this, B, B's descendants, A, A's descendants].
        /// </summary>
        public List<IChildItemBase> GetFolderAndFileItems()
        {
            List<IChildItemBase> items = new List<IChildItemBase>();

            Stack<IChildItemBase> aitems = new Stack<IChildItemBase>();
            aitems.Push(this);

            while (aitems.Count > 0)
            {
                IChildItemBase parent = aitems.Pop();

                // Every popped node is added, whatever its type, so the list holds folders, files
                // and this node itself.
                items.Add(parent);

                foreach (IChildItemBase child in parent.Children)
                {
                    aitems.Push(child);
                }
            }

            return items;
        }

        /// <summary>
        /// async void handler that detaches this folder from its owner; it asks for confirmation
        /// only when the folder has children, and only the Primary button lets the removal go on.
        /// </summary>
        private async void OnRemoveFolder()
        {
            bool isShowMsg = this.Children.Count > 0;

            if (isShowMsg)
            {
                ContentDialogResult result = await Utils.ShowQuestion($"Do you want to Remove the '{this.Title}' Folder?", "This action can't be undone", false);
                if (result != ContentDialogResult.Primary)
                {
                    return;
                }
            }

            // Two owner kinds are handled: a CollectionRoot or a parent folder; with any other
            // owner nothing is removed, though Save still runs.
            if (this.Owner is CollectionRoot collectionRoot)
            {
                collectionRoot.Children.Remove(this);
            }
            else
            {
                if (this.Owner is CollectionFolderItem folder)
                {
                    folder.Children.Remove(this);
                    // The parent's IsEnabledText tracks whether it still has children after this
                    // folder left it.
                    folder.IsEnabledText = folder.Children.Count > 0;
                }
            }

            // The status mark is shown only for empty folders, which were removed without the
            // confirmation dialog.
            if (!isShowMsg)
            {
                Utils.SetMark("Removed a Collection Folder!", true);
            }

            this.Save();
        }

        /// <summary>
        /// Creates a uniquely named subfolder and places it after the existing subfolders but
        /// before the first file, so folders stay above files.
        /// </summary>
        private void OnAddFolder()
        {
            // Playback is paused before the tree changes.
            MainWindowViewModel.Instance.soundPlayer.Pause();

            int          count      = 1;
            const string folderName = "Sub Folder {0}";
            // D2 pads to two digits: 1 gives "Sub Folder 01" and 12 gives "Sub Folder 12", while
            // 100 gives "Sub Folder 100" because D2 sets a minimum width only.
            string       newName    = string.Format(folderName, count.ToString("D2"));

            // Counts up until IsExistsTitle reports no clash; with "Sub Folder 01" and "Sub Folder
            // 02" already present, the new name is "Sub Folder 03".
            while (this.IsExistsTitle(newName))
            {
                ++count;
                newName = string.Format(folderName, count.ToString("D2"));
            }

            this.NewFolderName = newName;

            CollectionFolderItem newFolder = new CollectionFolderItem
            {
                Id         = Guid.NewGuid().ToString(),
                Title      = newName,
                IsShowHide = true,
                FontSize   = this.FontSize,
                Owner      = this
            };

            // count is reused here to hold the insertion index; -1 means there is no file child,
            // so the new folder is appended.
            count = this.FindFirstSoundItemIndex();
            if (count == -1)
            {
                this.Children.Add(newFolder);
            }
            else
            {
                this.Children.Insert(count, newFolder);
            }

            // The folder is expanded so the new child is visible.
            this.Expand();

            this.IsEnabledText = this.Children.Count > 0;

            this.Save();
        }

        /// <summary>
        /// Returns the index of the first CollectionFileItem in Children, or -1 when there is none;
        /// for children [folder, folder, file, file] the result is 2.
        /// </summary>
        private int FindFirstSoundItemIndex()
        {
            int index = -1;

            foreach (IChildItemBase item in this.Children)
            {
                if (item is CollectionFileItem)
                {
                    // IndexOf searches again from the start, but since the loop stops at the first
                    // match it returns the same position.
                    index = this.Children.IndexOf(item);
                    break;
                }
            }

            return index;
        }

        /// <summary>
        /// Appends one CollectionFileItem per selected sound in ResultsViewModel. The count
        /// parameter is used only for the status message, and existCount counts the sounds skipped
        /// as already present.
        /// </summary>
        public void AddFiles(int count)
        {
            int existCount = 0;
            foreach (SoundViewModel svm in ResultsViewModel.Instance.SelectedSounds)
            {
                // PSE sounds have no local path: their qId and unique_id are stored encrypted with
                // the login Id as SoundId and PSELibId, and FullPath stays empty.
                if (svm is PSESoundViewModel psvm)
                {
                    // The skip test compares each child file's Id with the sound's qId.
                    if (this.Children.Where(x => x is CollectionFileItem i && i.Id == psvm.qId).FirstOrDefault() != null)
                    {
                        existCount++;
                        continue;
                    }

                    CollectionFileItem fileItem = new CollectionFileItem
                    {
                        Id         = Guid.NewGuid().ToString(),
                        SoundId    = Encryption.Encrypt(psvm.qId, LicenseWindowViewModel.Instance.LoginId),
                        PSELibId   = Encryption.Encrypt(psvm.unique_id, LicenseWindowViewModel.Instance.LoginId),
                        Title      = Path.GetFileName(svm.filename),
                        IsShowHide = true,
                        FontSize   = this.FontSize,
                        FullPath   = "",
                        Owner      = this,
                        Length        = svm.length!.Value,
                        Channels      = svm.channels!.Value,
                        Desc          = svm.description!,
                        Cat           = svm.category!,
                        SubCat        = svm.subcategory!,
                        Sample        = (int)svm.sample_rate!.Value,
                        Bit           = (int)svm.bit_depth!.Value,
                        Comments      = svm.comments!,
                        Sync          = svm.sync_point!.Value,
                        IsSplit       = 0,
                        IsCloudPacks  = (int)svm.is_cloudpack,
                        IsStrata      = svm.is_strata == true ? 1 : 0,
                        IsStayingOnSelect = false,
                    };

                    this.Children.Add(fileItem);
                }
                else
                {
                    // SES sounds are handled exactly like PSE sounds, with the same encrypted ids,
                    // empty FullPath and Id-based skip test.
                    if (svm is SESSoundViewModel ssvm)
                    {
                        if (this.Children.Where(x => x is CollectionFileItem i && i.Id == ssvm.qId).FirstOrDefault() != null)
                        {
                            existCount++;
                            continue;
                        }

                        CollectionFileItem fileItem = new CollectionFileItem
                        {
                            Id         = Guid.NewGuid().ToString(),
                            SoundId    = Encryption.Encrypt(ssvm.qId, LicenseWindowViewModel.Instance.LoginId),
                            PSELibId   = Encryption.Encrypt(ssvm.unique_id, LicenseWindowViewModel.Instance.LoginId),
                            Title      = Path.GetFileName(svm.filename),
                            IsShowHide = true,
                            FontSize   = this.FontSize,
                            FullPath   = "",
                            Owner      = this,
                            Length        = svm.length!.Value,
                            Channels      = svm.channels!.Value,
                            Desc          = svm.description!,
                            Cat           = svm.category!,
                            SubCat        = svm.subcategory!,
                            Sample        = (int)svm.sample_rate!.Value,
                            Bit           = (int)svm.bit_depth!.Value,
                            Comments      = svm.comments!,
                            Sync          = svm.sync_point!.Value,
                            IsSplit       = 0,
                            IsCloudPacks  = (int)svm.is_cloudpack,
                            IsStrata      = svm.is_strata == true ? 1 : 0,
                            IsStayingOnSelect = false,
                        };

                        this.Children.Add(fileItem);
                    }
                    else
                    {
                        // Any other sound is a local file; an is_split value of -2 makes the code
                        // add the entries in SplitSounds instead of the sound itself.
                        if (svm.is_split != -2)
                        {
                            string name = Path.GetFileName(svm.filename);
                            // The path is taken without remapping, so the stored FullPath is the
                            // sound's own path rather than a remapped one.
                            string path = svm.GetFullPathWithoutRemapping();

                            if (this.Children.Count > 0)
                            {
                                // A local file counts as already present only when a child file
                                // has both the same FullPath and the same Title.
                                if (this.Children.Where(x => x is CollectionFileItem i && i.FullPath == path && i.Title == name).FirstOrDefault() != null)
                                {
                                    existCount++;
                                    continue;
                                }
                            }

                            this.Children.Add(new CollectionFileItem
                            {
                                Id         = Guid.NewGuid().ToString(),
                                Title      = Path.GetFileName(svm.filename),
                                IsShowHide = true,
                                FontSize   = this.FontSize,
                                FullPath = path,
                                Owner    = this,
                                Length   = svm.length!.Value,
                                Channels = svm.channels!.Value,
                                Desc     = svm.description!,
                                Cat      = svm.category!,
                                SubCat   = svm.subcategory!,
                                Sample   = (int)svm.sample_rate!.Value,
                                Bit      = (int)svm.bit_depth!.Value,
                                Comments = svm.comments!,
                                Sync     = svm.sync_point!.Value,
                                IsSplit  = (int)svm.is_split!.Value,
                                IsCloudPacks      = (int)svm.is_cloudpack,
                                IsStrata          = svm.is_strata == true ? 1 : 0,
                                IsStayingOnSelect = false,
                            });
                        }
                        else
                        {
                            // Each entry in SplitSounds is checked and added on its own, so one
                            // selected sound can add several files or count several as present.
                            List<SoundViewModel> split = svm.SplitSounds;
                            foreach (SoundViewModel subSound in split)
                            {
                                string name = Path.GetFileName(subSound.filename);
                                string path = subSound.GetFullPathWithoutRemapping();

                                if (this.Children.Count > 0)
                                {
                                    if (this.Children.Where(x => x is CollectionFileItem i && i.FullPath == path && i.Title == name).FirstOrDefault() != null)
                                    {
                                        existCount++;
                                        continue;
                                    }
                                }

                                this.Children.Add(new CollectionFileItem
                                {
                                    Id         = Guid.NewGuid().ToString(),
                                    Title      = Path.GetFileName(subSound.filename),
                                    IsShowHide = true,
                                    FontSize   = this.FontSize,
                                    FullPath = path,
                                    Owner    = this,
                                    Length   = subSound.length!.Value,
                                    Channels = subSound.channels!.Value,
                                    Desc     = subSound.description!,
                                    Cat      = subSound.category!,
                                    SubCat   = subSound.subcategory!,
                                    Sample   = (int)subSound.sample_rate!.Value,
                                    Bit      = (int)subSound.bit_depth!.Value,
                                    Comments = subSound.comments!,
                                    Sync     = subSound.sync_point!.Value,
                                    IsSplit  = (int)subSound.is_split!.Value,
                                    IsCloudPacks      = (int)subSound.is_cloudpack,
                                    IsStrata          = subSound.is_strata == true ? 1 : 0,
                                    IsStayingOnSelect = false,
                                });
                            }
                        }
                    }
                }
            }

            // IsEnabledText follows whether the folder has any children after the add.
            this.IsEnabledText = this.Children.Count > 0;

            this.Save();

            // The message uses the caller's count, not the number of selected sounds walked here.
            this.SetMark(count, existCount);
        }

        /// <summary>
        /// Posts the status text; the number shown is count minus existCount, while the plural
        /// suffix depends on count alone. For example count 3 and existCount 1 give "2 Files added
        /// to 'X'", and count 1 with existCount 0 gives "1 File added to 'X'".
        /// </summary>
        private void SetMark(int count, int existCount)
        {
            string s = count == 1 ? "" : "s";

            Utils.SetMark($"{count - existCount} File{s} added to '{this.Title}'");
        }

        /// <summary>
        /// Adds the selected sounds next to the existing file cfile: above it when isTop is true,
        /// below it otherwise. The kinds of sound and the fields copied match the other AddFiles
        /// overload.
        /// </summary>
        public void AddFiles(CollectionFileItem cfile, int count, bool isTop = true)
        {
            // id is read once and never updated, so every new item is inserted at the same index;
            // with isTop, sounds s1 and s2 end up as [s2, s1, cfile], and below it as [cfile, s2,
            // s1].
            int id = this.Children.IndexOf(cfile);
            int existCount = 0;

            foreach (SoundViewModel svm in ResultsViewModel.Instance.SelectedSounds)
            {
                if (svm is PSESoundViewModel psvm)
                {
                    CollectionFileItem fileItem = new CollectionFileItem
                    {
                        Id         = Guid.NewGuid().ToString(),
                        Title      = Path.GetFileName(svm.filename),
                        IsShowHide = true,
                        FontSize   = this.FontSize,
                        FullPath        = "",
                        Owner           = this,
                        SoundId         = Encryption.Encrypt(psvm.qId, LicenseWindowViewModel.Instance.LoginId),
                        PSELibId        = Encryption.Encrypt(psvm.unique_id, LicenseWindowViewModel.Instance.LoginId),
                        Length          = svm.length!.Value,
                        Channels        = svm.channels!.Value,
                        Desc            = svm.description!,
                        Cat             = svm.category!,
                        SubCat          = svm.subcategory!,
                        Sample          = (int)svm.sample_rate!.Value,
                        Bit             = (int)svm.bit_depth!.Value,
                        Comments        = svm.comments!,
                        Sync            = svm.sync_point!.Value,
                        IsSplit         = 0,
                        IsCloudPacks    = (int)svm.is_cloudpack,
                        IsStrata        = svm.is_strata == true ? 1 : 0,
                        IsStayingOnSelect = false,
                    };

                    if (this.Children.Where(x => x is CollectionFileItem i && i.Id == fileItem.Id).FirstOrDefault() != null)
                    {
                        existCount++;
                        continue;
                    }

                    // When cfile is not in Children, id is -1, so Insert(-1) throws
                    // ArgumentOutOfRangeException on the top path, and the bottom path inserts at
                    // index 0.
                    if (isTop)
                    {
                        this.Children.Insert(id, fileItem);
                    }
                    else
                    {
                        // Appending when id + 1 reaches Count gives the same result as inserting
                        // at the end.
                        if (id + 1 >= this.Children.Count)
                        {
                            this.Children.Add(fileItem);
                        }
                        else
                        {
                            this.Children.Insert(id + 1, fileItem);
                        }
                    }
                }
                else
                {
                    if (svm is SESSoundViewModel ssvm)
                    {
                        CollectionFileItem fileItem = new CollectionFileItem
                        {
                            Id         = Guid.NewGuid().ToString(),
                            Title      = Path.GetFileName(svm.filename),
                            IsShowHide = true,
                            FontSize   = this.FontSize,
                            FullPath        = "",
                            Owner           = this,
                            SoundId         = Encryption.Encrypt(ssvm.qId, LicenseWindowViewModel.Instance.LoginId),
                            PSELibId        = Encryption.Encrypt(ssvm.unique_id, LicenseWindowViewModel.Instance.LoginId),
                            Length          = svm.length!.Value,
                            Channels        = svm.channels!.Value,
                            Desc            = svm.description!,
                            Cat             = svm.category!,
                            SubCat          = svm.subcategory!,
                            Sample          = (int)svm.sample_rate!.Value,
                            Bit             = (int)svm.bit_depth!.Value,
                            Comments        = svm.comments!,
                            Sync            = svm.sync_point!.Value,
                            IsSplit         = 0,
                            IsCloudPacks    = (int)svm.is_cloudpack,
                            IsStrata        = svm.is_strata == true ? 1 : 0,
                            IsStayingOnSelect = false,
                        };

                        if (this.Children.Where(x => x is CollectionFileItem i && i.Id == fileItem.Id).FirstOrDefault() != null)
                        {
                            existCount++;
                            continue;
                        }

                        if (isTop)
                        {
                            this.Children.Insert(id, fileItem);
                        }
                        else
                        {
                            if (id + 1 >= this.Children.Count)
                            {
                                this.Children.Add(fileItem);
                            }
                            else
                            {
                                this.Children.Insert(id + 1, fileItem);
                            }
                        }
                    }
                    else
                    {
                        // For local files, the skip test here compares FullPath only, unlike the
                        // other overload, which also compares Title.
                        if (svm.is_split != -2)
                        {
                            CollectionFileItem fileItem = new CollectionFileItem
                            {
                                Id         = Guid.NewGuid().ToString(),
                                Title      = Path.GetFileName(svm.filename),
                                IsShowHide = true,
                                FontSize   = this.FontSize,
                                FullPath = svm.GetFullPathWithoutRemapping(),
                                Owner    = this,
                                Length   = svm.length!.Value,
                                Channels = svm.channels!.Value,
                                Desc     = svm.description!,
                                Cat      = svm.category!,
                                SubCat   = svm.subcategory!,
                                Sample   = (int)svm.sample_rate!.Value,
                                Bit      = (int)svm.bit_depth!.Value,
                                Comments = svm.comments!,
                                Sync     = svm.sync_point!.Value,
                                IsSplit  = (int)svm.is_split!.Value,
                                IsCloudPacks      = (int)svm.is_cloudpack,
                                IsStrata          = svm.is_strata == true ? 1 : 0,
                                IsStayingOnSelect = false,
                            };

                            if (this.Children.Where(x => x is CollectionFileItem i && i.FullPath == fileItem.FullPath).FirstOrDefault() != null)
                            {
                                existCount++;
                                continue;
                            }

                            if (isTop)
                            {
                                this.Children.Insert(id, fileItem);
                            }
                            else
                            {
                                if (id + 1 >= this.Children.Count)
                                {
                                    this.Children.Add(fileItem);
                                }
                                else
                                {
                                    this.Children.Insert(id + 1, fileItem);
                                }
                            }
                        }
                        else
                        {
                            // Split entries are inserted one by one at the same fixed index, so
                            // they too end up in reverse order next to cfile.
                            List<SoundViewModel> split = svm.SplitSounds;
                            foreach (SoundViewModel subSound in split)
                            {
                                CollectionFileItem fileItem = new CollectionFileItem
                                {
                                    Id         = Guid.NewGuid().ToString(),
                                    Title      = Path.GetFileName(subSound.filename),
                                    IsShowHide = true,
                                    FontSize   = this.FontSize,
                                    FullPath = subSound.GetFullPathWithoutRemapping(),
                                    Owner    = this,
                                    Length   = subSound.length!.Value,
                                    Channels = subSound.channels!.Value,
                                    Desc     = subSound.description!,
                                    Cat      = subSound.category!,
                                    SubCat   = subSound.subcategory!,
                                    Sample   = (int)subSound.sample_rate!.Value,
                                    Bit      = (int)subSound.bit_depth!.Value,
                                    Comments = subSound.comments!,
                                    Sync     = subSound.sync_point!.Value,
                                    IsSplit  = (int)subSound.is_split!.Value,
                                    IsCloudPacks      = (int)subSound.is_cloudpack,
                                    IsStrata          = subSound.is_strata == true ? 1 : 0,
                                    IsStayingOnSelect = false,
                                };

                                if (this.Children.Where(x => x is CollectionFileItem i && i.FullPath == fileItem.FullPath).FirstOrDefault() != null)
                                {
                                    existCount++;
                                    continue;
                                }

                                if (isTop)
                                {
                                    this.Children.Insert(id, fileItem);
                                }
                                else
                                {
                                    if (id + 1 >= this.Children.Count)
                                    {
                                        this.Children.Add(fileItem);
                                    }
                                    else
                                    {
                                        this.Children.Insert(id + 1, fileItem);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Same final steps as the other overload: update IsEnabledText, save through the root,
            // then post the status mark.
            this.IsEnabledText = this.Children.Count > 0;

            this.Save();

            this.SetMark(count, existCount);
        }

        /// <summary>
        /// No snapshot is taken when editing begins, so there is nothing to restore.
        /// </summary>
        public void BeginEdit()
        {
        }

        /// <summary>
        /// No snapshot is restored, so a cancelled edit keeps whatever title binding already wrote.
        /// </summary>
        public void CancelEdit()
        {
        }

        /// <summary>
        /// Runs when an inline rename is committed. Every character that
        /// Path.GetInvalidFileNameChars lists for the current platform is replaced with '_', so
        /// "Kick/Snare" becomes "Kick_Snare". The tree is then saved.
        /// </summary>
        public void EndEdit()
        {
            // IsEnabledText is refreshed here too, since an edit may end after children changed.
            this.IsEnabledText = this.Children.Count > 0;

            char[] invalidFileChars = Path.GetInvalidFileNameChars();
            if (invalidFileChars.Length > 0)
            {
                string pattern = this.Title;
                foreach (char invalidChar in invalidFileChars)
                {
                    // Each invalid character is replaced in a separate pass over the title; the
                    // set differs by platform, for example ':' is replaced on Windows but kept on
                    // Linux.
                    pattern = pattern.Replace(invalidChar, '_');
                }

                // The title is written back even when nothing was replaced, which raises change
                // notification only if the value differs.
                this.Title = pattern;
            }

            this.Save();
        }

        /// <summary>
        /// Persists the tree by climbing Owner links to the nearest CollectionRoot and calling its
        /// Save, so all saving happens at root level. The chain must reach a root; a null Owner on
        /// the way throws a NullReferenceException.
        /// </summary>
        public void Save()
        {
            IChildItemBase? parentItem = this.Owner;
            while (parentItem is not CollectionRoot)
            {
                parentItem = parentItem.Owner;
            }
            if (parentItem is CollectionRoot collectionRoot)
            {
                collectionRoot.Save();
            }
        }
    }
}

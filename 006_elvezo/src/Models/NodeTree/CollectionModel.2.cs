/*
 * Presents the top-level "Collections" node of the tree, whose children are CollectionRoot items,
 * and runs its commands: add, sort, import, mark, remove and open-folder. Collection files are
 * opened, removed and converted through CollectionService, and each root writes itself out through
 * its own Save. Importing a disk folder scans it on RxApp.TaskpoolScheduler, reading audio details
 * with BASS, and posts the result back to RxApp.MainThreadScheduler before the tree changes.
 * Drag-and-drop goes through OnReArrange (place beside a node) and OnMove (place inside a node).
 * Both look up nodes by Id and then save every CollectionRoot whose contents changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows.Input;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using ReactiveUI;

namespace elvezo.Models.NodeTree;

/// <summary>
/// Several loops here cast every child to CollectionRoot, so a child of any other type would make
/// them throw InvalidCastException.
/// </summary>
public class CollectionModel : ParentItemBase, ICollectionModel
{
    public ICommand AddCollectionCommand { get; }
    public ICommand SortCollectionCommand { get; }
    public ICommand ShowCollectionsFolderCommand { get; }
    public ICommand ImportFolderStructureCommand { get; }
    public ICommand ImportCollectionFileCommand { get; }
    public ICommand MarkAsUnTransferedCommand { get; }
    public ICommand RemoveAllCollectionsCommand { get; }

    /// <summary>
    /// Holds the title last generated by ContinueAddCollection. It is set on the main thread just
    /// before the matching root is added.
    /// </summary>
    public string NewCollectionName = "";

    /// <summary>
    /// Each command wraps a private handler through ReactiveCommand.Create. RemoveNodeCommand only
    /// hides the "Collections" node through NodeTreeViewModel; it does not delete any collection.
    /// </summary>
    public CollectionModel()
    {
        // create collection...
        AddCollectionCommand = ReactiveCommand.Create(OnAddCollection);

        // sort collection...
        SortCollectionCommand = ReactiveCommand.Create(OnSortCollection);

        // show collection folder...
        ShowCollectionsFolderCommand = ReactiveCommand.Create(OnShowCollectionsFolder);

        // import folder structure...
        ImportFolderStructureCommand = ReactiveCommand.Create(OnImportFolderStructure);

        // import collection from file
        ImportCollectionFileCommand = ReactiveCommand.Create(OnImportCollectionFile);

        // mark all as un transfer
        MarkAsUnTransferedCommand = ReactiveCommand.Create(OnMarkAsUnTransfered);

        // remove all collections...
        RemoveAllCollectionsCommand = ReactiveCommand.Create(OnRemoveAllCollections);

        // hide node tree item...
        RemoveNodeCommand = ReactiveCommand.Create(() => { NodeTreeViewModel.Instance!.HideNodeTreeItem("Collections"); });
    }

    /// <summary>
    /// Passes the same old-to-new path map to every root, which does its own matching.
    /// </summary>
    public void RenameFiles(Dictionary<string, string> oldNewFiles)
    {
        foreach (CollectionRoot root in Children)
        {
            root.RenameFiles(oldNewFiles);
        }
    }

    /// <summary>
    /// Delegates to every root; nothing is cleared at this level.
    /// </summary>
    public void ClearGreenLines()
    {
        foreach (CollectionRoot root in Children)
        {
            root.ClearGreenLines();
        }
    }

    /// <summary>
    /// Runs only when the dialog returns Primary. Each root's file is removed through
    /// CollectionService while the roots can still be enumerated, and only then is the tree
    /// cleared.
    /// </summary>
    private async void OnRemoveAllCollections()
    {
        var confirmed = await Utils.ShowQuestion("Are you sure you want to Remove All Collections?", "This action can NOT be undone.", false);
        if (confirmed != ContentDialogResult.Primary) return;

        foreach (var root in Children.Cast<CollectionRoot>())
        {
            CollectionService.Instance.Remove(root.GetCollectionPath());
        }

        Children.Clear();
    }

    /// <summary>
    /// Forwards the mark to every root, which handles its own subtree.
    /// </summary>
    private void OnMarkAsUnTransfered()
    {
        foreach (var root in Children.Cast<CollectionRoot>())
        {
            root.OnMarkAsUnTransfered();
        }
    }

    /// <summary>
    /// Lets the user pick one .col or .lib file, starting in the old documents folder. It first
    /// tries to open the file in the current format and, if that yields no RootCollection, treats
    /// it as an old-format file and converts it.
    /// </summary>
    private async void OnImportCollectionFile()
    {
        var documentFolder = Utils.GetOldDocumentFolder();
        var provider = MainWindow.Instance!.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Select a Collection File",
            SuggestedStartLocation = await provider.TryGetFolderFromPathAsync(documentFolder),
            FileTypeFilter = new List<FilePickerFileType> { new("Collection Files") { Patterns = new[] { "*.col", "*.lib" } } }
        };
        var pickerPaths = await provider.OpenFilePickerAsync(options);

        if (pickerPaths !=null && pickerPaths.Count > 0)
        {
            var selectedPath = "";
            // When the URI host type is not Basic, LocalPath gives the file-system path; otherwise
            // the escaped AbsolutePath is unescaped.
            if (pickerPaths[0].Path.HostNameType != UriHostNameType.Basic)
                selectedPath = pickerPaths[0].Path.LocalPath;
            else
                selectedPath = Utils.UnescapeDataString(pickerPaths[0].Path.AbsolutePath);

            var root = CollectionService.Instance.Open(typeof(RootCollection), selectedPath, false) as RootCollection;
            if(root != null)
            {
                // Titles are compared exactly, so a second collection with the same title is
                // refused with an error instead of being added.
                var isExists = Children.Where(x => x.Title == root.Title).FirstOrDefault();
                if (isExists == null)
                {
                    // The new root starts with an empty child list and is placed at the top of the
                    // tree.
                    var rootItem = new CollectionRoot()
                    {
                        Id = Guid.NewGuid().ToString(),
                        Title = root.Title,
                        Children = new ObservableCollection<IChildItemBase>(),
                        FontSize = FontSize,
                        Owner = this,
                        RemoveCollectionTitle = "Remove Collection Named '" + root.Title + "'"
                    };

                    // add new item to collection.
                    if (Children.Count > 0)
                        Children.Insert(0, rootItem);
                    else
                        Children.Add(rootItem);
                }
                else
                    Utils.ShowInfoMessage(LogEventType.Error, "Already exist the Collection that have the '" + root.Title + "'!");
            }
            else
            {
                // Reached when Open returns null. Every parsed old collection becomes a new root.
                // On a title clash, "_Old" is added once, without checking the new title again;
                // for example, an existing "Drums" makes the import "Drums_Old".
                var success = CollectionService.Instance.AnalysisOldCollectionFile(selectedPath, out var collections);
                if (success)
                {
                    foreach (var cm in collections)
                    {
                        var aa = Children.Where(x => x.Title == cm.Title).FirstOrDefault();
                        if (aa != null) cm.Title += "_Old";

                        var rootItem = new CollectionRoot()
                        {
                            Id = Guid.NewGuid().ToString(),
                            Title = cm.Title,
                            Children = new ObservableCollection<IChildItemBase>(),
                            FontSize = FontSize,
                            Owner = this,
                            RemoveCollectionTitle = "Remove Collection Named '" + cm.Title + "'"
                        };

                        if (cm.Folders != null)
                        {
                            foreach (var fd in cm.Folders)
                            {
                                // The converted folder is re-owned by the new root, and its text
                                // is enabled only if it has children.
                                var aItem = CollectionService.Instance.GetCollectionFolders(fd);
                                aItem.Owner = rootItem;
                                aItem.IsEnabledText = aItem.Children.Count > 0;

                                rootItem.Children.Add(aItem);
                            }
                        }

                        // Saved before it is added, so the converted collection exists as a file
                        // as soon as it shows in the tree. If the analysis fails, nothing is added
                        // and no message is shown.
                        rootItem.Save();
                        Children.Add(rootItem);
                    }

                    Utils.ShowInfoMessage(LogEventType.Warning, "Collection File Converted:", "It was converted from the old format and copied it to 'Collections' folder", flashTask: true);
                }
            }
        }
    }

    /// <summary>
    /// Picks one folder and asks whether to include audio. Only Primary means "with audio"; any
    /// other result imports the folder structure only.
    /// </summary>
    private async void OnImportFolderStructure()
    {
        var provider = MainWindow.Instance!.StorageProvider;
        var options = new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Select Folders To Import"
        };

        var pickerPaths = await provider.OpenFolderPickerAsync(options);
        if (pickerPaths != null && pickerPaths.Count > 0)
        {
            // ask about import with audio...
            var confirmed = await Utils.ShowQuestion("Import Folders With Audio Files also?", "Press 'NO' to Import the Blank Folder Structure only...");
            var isWithAudio = confirmed == ContentDialogResult.Primary ? true : false;

            var importfolder = "";
            if (pickerPaths[0].Path.HostNameType != UriHostNameType.Basic)
                importfolder = pickerPaths[0].Path.LocalPath;
            else
                importfolder = Utils.UnescapeDataString(pickerPaths[0].Path.AbsolutePath);

            ImportFolder(importfolder, isWithAudio);
            Expand();
        }
    }

    /// <summary>
    /// Folders whose paths contain a cache marker are skipped silently. The cache names are matched
    /// case-insensitively, but "__MACOSX" is case-sensitive. The root is built here on the calling
    /// thread, and the scan runs on the task pool.
    /// </summary>
    private void ImportFolder(string folder, bool isWithAudio)
    {
        if (folder.ToLower().Contains("_wfcache") || folder.ToLower().Contains("_localwfcache") || folder.ToLower().Contains("_bhcache") || folder.Contains("__MACOSX") || folder.ToLower().Contains("_bh3cache"))
            return;

        MainWindowViewModel.Instance!.ShowWaitDialog("Importing '" + Path.GetFileName(folder) + "' Folder Structure...", "Please Wait");

        var collectionRoot =  new CollectionRoot()
        {
            Id = Guid.NewGuid().ToString(),
            Title = Path.GetFileName(folder),
            Children= new ObservableCollection<IChildItemBase>(),
            FontSize = FontSize,
            Owner = this,
            RemoveCollectionTitle = "Remove Collection named '" + Path.GetFileName(folder) + "'"
        };

        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            // Waits one second on the pool thread before scanning.
            Thread.Sleep(1000);
            var imported = false;

            try
            {
                // A null result means the top folder could not be read. The root is then left
                // without children, and imported stays false.
                var rootItem = GetFolders(folder, collectionRoot, isWithAudio);
                if (rootItem != null) collectionRoot.Children.Add(rootItem);
                imported = rootItem != null;

            }
            catch { }
            finally
            {
                // Runs from finally, so even if the scan throws, the root is added, saved and the
                // wait dialog hidden on the main thread. The success message appears only when a
                // folder item came back.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    // add new item to collection.
                    Children!.Add(collectionRoot);
                    collectionRoot.Expand();
                    collectionRoot.Save();

                    MainWindowViewModel.Instance!.HideWaitDialog();
                    if (imported)
                        Utils.ShowInfoMessage(LogEventType.Warning, "Folder Structure Imported:", "Finished importing the folder with subfolders structure.", flashTask: true);
                });
            }

        });
    }

    /// <summary>
    /// Recursively builds a folder item for folder and its subfolders. Returns null if reading this
    /// folder throws, and callers simply skip that branch.
    /// </summary>
    private IChildItemBase GetFolders(string folder, IChildItemBase parent, bool isWithAudio)
    {
        try // just read rights...
        {
            // Only files whose lower-cased names end with one of
            // GeneralDataService.SoundExtensions are kept.
            var files = Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly).Where(x => GeneralDataService.SoundExtensions.Any(x.ToLower().EndsWith)).ToList();
            var folders = Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly).ToList();
            var folderName = Path.GetFileName(folder);
            // Path.GetFileName returns an empty string for a drive root such as "C:\", so the full
            // path is used as the title instead.
            if (string.IsNullOrEmpty(folderName)) folderName = folder;

            // IsEnabledText counts audio files and subfolders even when audio is not imported, so
            // a folder with only files still shows enabled text.
            var folderItem = new CollectionFolderItem() // collection folder...
            {
                Id = Guid.NewGuid().ToString(),
                Title = folderName,
                IsEnabledText = files.Count > 0 || folders.Count > 0,
                FontSize = FontSize,
                Owner = parent
            };

            foreach (var afolder in folders)
            {
                // The same cache-name filter as ImportFolder, applied to each subfolder before
                // recursing.
                if (!afolder.ToLower().Contains("_wfcache") && !afolder.ToLower().Contains("_localwfcache") && !afolder.ToLower().Contains("_bhcache") && !afolder.Contains("__MACOSX") && !afolder.ToLower().Contains("_bh3cache"))
                {
                    var dirInfo = new DirectoryInfo(afolder);
                    var isHidden = (dirInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
                    var isSystemFolder = (dirInfo.Attributes & FileAttributes.System) == FileAttributes.System;
                    // Hidden and system folders are left out, along with their whole subtrees.
                    if (!isHidden && !isSystemFolder)
                    {
                        var subFolderItem = GetFolders(afolder, folderItem, isWithAudio);
                        if (subFolderItem != null) folderItem.Children.Add(subFolderItem);
                    }
                }
            }

            // plus audio files under current folder...
            if (isWithAudio)
            {
                // Each file is opened as a decode-only BASS stream just to read its length and
                // format. Files that BASS cannot open are skipped.
                foreach (var file in files)
                {
                    // file in folder...
                    BASS_CHANNELINFO? info = null;
                    var stream = 0;
                    // A continue inside this try still runs the finally, so every stream that was
                    // created is freed.
                    try
                    {
                        var ext = Path.GetExtension(file);
                        stream = Bass.BASS_StreamCreateFile(file, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                        if (stream == 0) continue;

                        // Converts the total byte length of the stream into seconds.
                        var len = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));
                        // For wma, mp4 and flac files, the channel info comes from the BassTags
                        // file read instead of the stream. If that read returns null, info stays
                        // null, the property reads below throw, and the catch skips the file.
                        if (ext.ToLower().Contains("wma") || ext.ToLower().Contains("mp4") || ext.ToLower().Contains("flac"))
                        {
                            var tag = BassTags.BASS_TAG_GetFromFile(file);
                            if (tag != null) info = tag.channelinfo;

                        }
                        else
                        {
                            info = new BASS_CHANNELINFO();
                            // A file whose channel info cannot be read from the stream is skipped.
                            if (!Bass.BASS_ChannelGetInfo(stream, info)) continue;
                        }

                        // add audio...
                        var fileItem = new CollectionFileItem()
                        {
                            Id = Guid.NewGuid().ToString(),
                            Title = Path.GetFileName(file),
                            FullPath = file,
                            Length = len,
                            Channels = info.chans,
                            Sample = info.freq,
                            Bit = info.origres,
                            Desc = Path.GetFileNameWithoutExtension(file),
                            Cat = "",
                            SubCat = "",
                            Comments = "",
                            IsSplit = -1,
                            IsCloudPacks = 0,
                            IsStrata = 0,
                            IsShowHide = true,
                            FontSize = FontSize,
                            Owner = folderItem,
                            IsStayingOnSelect = false,
                        };

                        // Each audio file becomes a leaf under the current folder item, with its
                        // description set to the file name without extension.
                        folderItem.Children.Add(fileItem);
                    }
                    catch (Exception) { continue; }
                    finally
                    {
                        // Frees only a stream that was actually created; zero means creation
                        // failed.
                        if (stream != 0)
                            Bass.BASS_StreamFree(stream);
                    }
                }
            }

            return folderItem;
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Opens the collections folder with the system handler through Utils.OpenUrl.
    /// </summary>
    private void OnShowCollectionsFolder()
    {
        Utils.OpenUrl(Utils.GetCollectionsFolder());
    }

    /// <summary>
    /// Places the node with Id sourceId directly before (isTop) or after the target, as its
    /// sibling. An unknown Id returns silently. A move onto itself, or into its own subtree, is
    /// refused with a message.
    /// </summary>
    public void OnReArrange(string sourceId, IChildItemBase target, bool isTop)
    {
        var source = FindChildById(sourceId, this);
        if (source == null) return;

        if (source == target)
        {
            Utils.ShowInfoMessage(LogEventType.Error, "Can't be Moved to Same Node");
            return;
        }

        // Searches the source's subtree for the target, which stops a node from being moved
        // beneath itself.
        var isExist = FindChildById(target.Id, source);
        if (isExist != null)
        {
            Utils.ShowInfoMessage(LogEventType.Error, "Can't be Moved to Sub Node");
            return;
        }

        // Captured before any re-parenting; afterwards FindParent(source) would return the
        // target's root, and the old root would not be saved.
        var srcRootParent = FindParent(source);

        // 1. remove from old parent.
        if (source.Owner == target)
        {
            // just re-arrange
            target.Children.Remove(source);
            // Taken after the removal. Because the source was inside the target, the target's own
            // position in its owner's list has not changed.
            var index = target.Owner.Children.IndexOf(target);

            source.Owner = target.Owner;
            if (isTop)
                target.Owner.Children.Insert(index, source);
            else
                target.Owner.Children.Insert(index + 1, source);

            target.IsEnabledText = target.Children.Count > 0;
            target.Owner.IsEnabledText = true;
        }
        else if (source.Owner == target.Owner)
        {
            // Removing before looking up the index keeps the index correct for the shortened list.
            // For example, moving A below C in [A,B,C] removes A to give [B,C], finds C at 1 and
            // inserts at 2, giving [B,C,A].
            target.Owner.Children.Remove(source);
            var index = target.Owner.Children.IndexOf(target);

            if (isTop)
                target.Owner.Children.Insert(index, source);
            else
                target.Owner.Children.Insert(index + 1, source);
        }
        else
        {
            source.Owner.Children.Remove(source);
            // The old owner's text stays enabled only if it still has other children.
            source.Owner.IsEnabledText = source.Owner.Children.Count > 0;

            // 2. add to new parent...
            source.Owner = target.Owner;

            var index = target.Owner.Children.IndexOf(target);
            if (isTop)
                target.Owner.Children.Insert(index, source);
            else
                target.Owner.Children.Insert(index + 1, source);

            target.Owner.IsEnabledText = target.Owner.Children.Count > 0;
        }

        // save files under collection...
        var minRootParent = FindParent(target);

        // Saves the target's root and, if the source came from a different root, that root as
        // well, so both collection files match the tree.
        if (minRootParent != null)
        {
            (minRootParent as CollectionRoot)!.Save();
            if (srcRootParent != null && minRootParent != srcRootParent)
                (srcRootParent as CollectionRoot)!.Save();
        }
    }

    /// <summary>
    /// Makes source the last child of target, unlike OnReArrange, which places it beside target. It
    /// refuses a target that lies inside source's subtree.
    /// </summary>
    public void OnMove(string sourceId, IChildItemBase target)
    {
        // Unlike OnReArrange, an unknown Id is ignored without a message.
        var source = FindChildById(sourceId, this);
        if (source != null)
        {
            // A node that is already a direct child of the target is treated as the same place.
            if (source == target || source.Owner == target)
            {
                Utils.ShowInfoMessage(LogEventType.Error, "Can't be Moved to Same Node");
                return;
            }

            if (FindChildById(target.Id, source) != null)
            {
                Utils.ShowInfoMessage(LogEventType.Error, "Can't be Moved to Sub Node");
                return;
            }

            // Taken before Owner changes, for the same reason as in OnReArrange.
            var srcRootParent = FindParent(source);

            // The source is added to the target before being detached from its old owner. The
            // reference comparison in Remove still finds the old entry, because the two child
            // lists are different.
            target.Children.Add(source);
            target.IsEnabledText = true;

            if (source.Owner != null)
            {
                source.Owner.Children!.Remove(source);
                source.Owner.IsEnabledText = source.Owner.Children.Count > 0;
            }

            source.Owner = target;

            // save files under collection...
            var minRootParent = FindParent(target);

            // Saves the target's root, and the source's former root when it differs.
            if (minRootParent != null)
            {
                (minRootParent as CollectionRoot)!.Save();
                if (srcRootParent != null && minRootParent != srcRootParent)
                    (srcRootParent as CollectionRoot)!.Save();
            }
        }
    }

    /// <summary>
    /// Walks the Owner chain to the nearest CollectionRoot. Returns the node itself when it is a
    /// root, and null if the chain ends without reaching one.
    /// </summary>
    private IChildItemBase FindParent(IChildItemBase child)
    {
        if (child is CollectionRoot) return child;

        var parent = child;
        do
        {
            parent = parent.Owner;
        } while (parent != null && parent is not CollectionRoot);

        return parent;
    }

    /// <summary>
    /// Depth-first, pre-order search returning the first node whose Id matches, or null. It also
    /// serves as a test of whether one node lies inside another's subtree.
    /// </summary>
    private IChildItemBase FindChildById(string id, IChildItemBase parent)
    {
        if (parent.Id == id)
            return parent;

        if (parent.Children != null)
        {
            foreach (var child in parent.Children!)
            {
                var result = FindChildById(id, child);

                if (result != null)
                    return result;
            }
        }

        return null;
    }

    private void OnSortCollection()
    {
        // Sorts roots by Title with the default string comparer and replaces Children with a new
        // collection, not sorting in place.
        var sorted = Children.OrderBy(x => x.Title).ToList();
        Children = new ObservableCollection<IChildItemBase>(sorted);

        // Collapsing and then expanding refreshes the displayed roots after the list is replaced.
        Collapse();
        Expand();

        // Each root then sorts its own folders.
        foreach (CollectionRoot item in Children)
        {
            item.OnSortFolder();
        }
    }

    /// <summary>
    /// Offers to convert the old "libraryDefault.lib" only when the collections folder has no .col
    /// files and that file exists in the old documents folder. Otherwise it goes straight to
    /// creating a new collection.
    /// </summary>
    private void OnAddCollection()
    {
        var savedCollectionFolder = Utils.GetCollectionsFolder();
        var oldDocumentFolder = Utils.GetOldDocumentFolder();

        // Previous 5.x format
        string oldLibraryPath = Path.Combine(oldDocumentFolder, "libraryDefault.lib");

        bool noCollections = Directory.GetFiles(savedCollectionFolder, "*.col").Length == 0;
        bool legacyLibraryExists = File.Exists(oldLibraryPath);

        // Prompt only if BOTH conditions are true
        if (noCollections && legacyLibraryExists)
        {
            // This is not awaited. The ContinueWith callback posts ImportLegacyCollection or
            // ContinueAddCollection back to the main thread.
            Utils.ShowQuestion(
                    "Legacy Collection Found:",
                    "Would you like to convert the old 5.x collection to the new format?\r\n" +
                    "Press 'No' to just create a new one.\r\n\r\n" +
                    "FYI:  You can always choose to Import the 'libraryDefault.lib' file later from the 'Collections' menu."
                ).ContinueWith(result =>
                {
                    // ContinueWith runs off the UI thread, so the choice is posted back to the
                    // main thread before the tree is touched.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        if (result.Result == ContentDialogResult.Primary)
                        {
                            ImportLegacyCollection(oldLibraryPath);
                        }
                        else
                            ContinueAddCollection();
                    });
                });

            // Returns here so that ContinueAddCollection runs only once, from the callback.
            return;
        }

        // Otherwise continue normally
        ContinueAddCollection();
    }

    /// <summary>
    /// Pauses playback, finds an unused default title on the task pool, and then adds the new root
    /// on the main thread.
    /// </summary>
    private void ContinueAddCollection()
    {
        MainWindowViewModel.Instance!.soundPlayer.Pause();

        Expand();
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            // find unique title...
            int i = 1;
            // Numbers are padded to two digits, and the loop stops at the first title for which
            // IsExistsTitle is false. For example, if "Collection 01" and "Collection 02" exist,
            // the result is "Collection 03"; past 99 the title becomes "Collection 100".
            var newTitle = $"Collection {i.ToString("D2")}";
            while (IsExistsTitle(newTitle))
            {
                ++i;
                newTitle = $"Collection {i.ToString("D2")}";
            }

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // add a temp title to show a popup for user...
                NewCollectionName = newTitle;

                // IsNewCreated marks the root as just created. This method does not save it.
                var newRoot = new CollectionRoot()
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = newTitle,
                    IsShowHide = true,
                    FontSize = FontSize,
                    Owner = this,
                    RemoveCollectionTitle = "Remove Collection named '" + newTitle + "'",
                    IsNewCreated = true
                };

                // add new item to collection.
                Children.Add(newRoot);

                Expand();
            });
        });
    }

    /// <summary>
    /// Does nothing if the file is missing or the analysis fails. Parsing runs on the task pool,
    /// and building and adding the roots runs on the main thread.
    /// </summary>
    private void ImportLegacyCollection(string legacyFilePath)
    {
        if (File.Exists(legacyFilePath))
        {
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                var success = CollectionService.Instance.AnalysisOldCollectionFile(legacyFilePath, out var collections);

                if (success)
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        foreach (var cm in collections)
                        {
                            // Same title-clash rule as in the file import: "_Old" is added once,
                            // without checking again.
                            var aa = Children.Where(x => x.Title == cm.Title).FirstOrDefault();
                            if (aa != null) cm.Title += "_Old";

                            var rootItem = new CollectionRoot()
                            {
                                Id = Guid.NewGuid().ToString(),
                                Title = cm.Title,
                                Children = new ObservableCollection<IChildItemBase>(),
                                FontSize = FontSize,
                                Owner = this,
                                RemoveCollectionTitle = "Remove Collection Named '" + cm.Title + "'"
                            };

                            if (cm.Folders != null)
                            {
                                foreach (var fd in cm.Folders)
                                {
                                    var aItem = CollectionService.Instance.GetCollectionFolders(fd);
                                    aItem.Owner = rootItem;
                                    aItem.IsEnabledText = aItem.Children.Count > 0;

                                    rootItem.Children.Add(aItem);
                                }
                            }

                            // Each converted root is saved before it joins the tree, as in
                            // OnImportCollectionFile.
                            rootItem.Save();
                            Children.Add(rootItem);
                        }

                        Utils.ShowInfoMessage(
                            LogEventType.Warning,
                            "Legacy Collection File Converted:",
                            "It was converted from the old format and copied to 'Collections' folder",
                            flashTask: true
                        );
                    });
                }
            });
        }
    }

    /// <summary>
    /// Saves every root in turn; each root writes its own collection.
    /// </summary>
    public void Save()
    {
        foreach (CollectionRoot item in Children)
        {
            item.Save();
        }
    }
}

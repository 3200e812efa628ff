/*
 * Manages the top-level "Collections" node of a node tree, whose children are CollectionRoot items
 * that hold nested CollectionFolderItem and CollectionFileItem nodes. Reactive commands built in
 * the constructor drive adding, sorting, removing and importing collections. Imports come from a
 * .col or .lib file through CollectionService, from the legacy default library, or from a disk
 * folder scanned recursively with BASS to read audio properties. Slow work such as folder
 * scanning, legacy analysis and the title search runs on the ReactiveUI task pool, and the result
 * is handed back to the main thread scheduler before Children is touched. Drag-and-drop goes
 * through OnReArrange and OnMove, which find nodes by Id and then save the CollectionRoot objects
 * involved. Several methods cast every child to CollectionRoot, so only such items may be added to
 * Children.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows.Input;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;

namespace elvezo.Models.NodeTree;

/// <summary>
/// Acts as the parent of all collection roots and as the drop handler for moves within any of them.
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
    /// Starts empty and is overwritten with the generated title each time ContinueAddCollection
    /// creates a collection.
    /// </summary>
    public string NewCollectionName = "";

    /// <summary>
    /// Each command wraps a private handler. The inherited RemoveNodeCommand only hides the
    /// "Collections" node through NodeTreeViewModel and removes no collection.
    /// </summary>
    public CollectionModel()
    {
        AddCollectionCommand = ReactiveCommand.Create(OnAddCollection);
        SortCollectionCommand = ReactiveCommand.Create(OnSortCollection);
        ShowCollectionsFolderCommand = ReactiveCommand.Create(OnShowCollectionsFolder);
        ImportFolderStructureCommand = ReactiveCommand.Create(OnImportFolderStructure);
        ImportCollectionFileCommand = ReactiveCommand.Create(OnImportCollectionFile);
        MarkAsUnTransferedCommand = ReactiveCommand.Create(OnMarkAsUnTransfered);
        RemoveAllCollectionsCommand = ReactiveCommand.Create(OnRemoveAllCollections);
        RemoveNodeCommand = ReactiveCommand.Create(() => NodeTreeViewModel.Instance.HideNodeTreeItem("Collections"));
    }

    /// <summary>
    /// Passes the same old-to-new path map to every collection root. The hard cast throws if any
    /// child is not a CollectionRoot.
    /// </summary>
    public void RenameFiles(Dictionary<string, string> oldNewFiles)
    {
        foreach (var child in Children)
            ((CollectionRoot)child).RenameFiles(oldNewFiles);
    }

    public void ClearGreenLines()
    {
        foreach (var child in Children)
            ((CollectionRoot)child).ClearGreenLines();
    }

    /// <summary>
    /// Runs only when the dialog returns Primary. Each root's collection path goes to
    /// CollectionService.Remove before the whole child list is cleared in one step.
    /// </summary>
    private async void OnRemoveAllCollections()
    {
        var result = await Utils.ShowQuestion("Are you sure you want to Remove All Collections?", "This action can NOT be undone.");
        if (result != ContentDialogResult.Primary)
            return;

        foreach (CollectionRoot collectionRoot in Children)
            CollectionService.Instance.Remove(collectionRoot.GetCollectionPath());

        Children.Clear();

    }

    private void OnMarkAsUnTransfered()
    {
        foreach (var child in Children)
            ((CollectionRoot)child).OnMarkAsUnTransfered();
    }

    /// <summary>
    /// Lets the user pick a single .col or .lib file, starting in the old document folder. It tries
    /// the current format first and falls back to the legacy converter.
    /// </summary>
    private async void OnImportCollectionFile()
    {
        var folderFullPath = Utils.GetOldDocumentFolder();

        var storage = MainWindow.Instance.StorageProvider;
        IReadOnlyList<IStorageFile> folders = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Select a Collection File",
            SuggestedStartLocation = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(folderFullPath),
            FileTypeFilter = new List<FilePickerFileType>
            {
                new ("Collection Files") { Patterns = new[] { "*.col", "*.lib" },}
            }
        });

        // The property pattern handles both a null result and an empty selection, for example when
        // the picker is cancelled.
        if (folders is { Count: > 0 })
        {
            var folderPath = "";
            // A URI whose host type is not Basic yields LocalPath directly. Otherwise the
            // AbsolutePath is unescaped so that encoded characters such as %20 become real
            // characters again.
            if (folders[0].Path.HostNameType != UriHostNameType.Basic)
                folderPath = folders[0].Path.LocalPath;
            else
                folderPath = Utils.UnescapeDataString(folders[0].Path.AbsolutePath);

            // A null result means the file did not open as a current-format RootCollection, so the
            // legacy branch below is tried instead.
            var result = CollectionService.Instance.Open(typeof(RootCollection), folderPath) as RootCollection;

            if (result != null)
            {
                // Titles must be unique among roots. A duplicate is rejected with a warning and no
                // node is added.
                if (Children.Where(x => x.Title == result.Title).FirstOrDefault() == null)
                {
                    // The new root carries only the file's title and an empty child list.
                    var child = new CollectionRoot
                    {
                        Id = Guid.NewGuid().ToString(),
                        Title = result.Title,
                        Children = [],
                        FontSize = FontSize,
                        Owner = this,
                        RemoveCollectionTitle = $"Remove Collection Named '{result.Title}'",
                    };

                    // New roots go at the front of the list when other roots already exist.
                    if (Children.Count > 0)
                        Children.Insert(0, child);
                    else
                        Children.Add(child);
                }
                else
                    Utils.ShowInfoMessage(LogEventType.Warn, $"Already exist the Collection that have the '{result.Title}'!");
            }
            else
            {
                //if import the Old Collection File
                if (CollectionService.Instance.AnalysisOldCollectionFile(folderPath, out var rootCollections))
                {
                    // A legacy root whose title clashes gets "_Old" appended once, so an existing
                    // "Drums" turns the imported one into "Drums_Old".
                    foreach (var cm in rootCollections)
                    {
                        if (Children.Where(x => x.Title == cm.Title).FirstOrDefault() != null)
                            cm.Title += "_Old";

                        var child = new CollectionRoot
                        {
                            Id = Guid.NewGuid().ToString(),
                            Title = cm.Title,
                            Children = [],
                            FontSize = FontSize,
                            Owner = this,
                            RemoveCollectionTitle = $"Remove Collection Named '{cm.Title}'",
                        };
                        // Each legacy folder record becomes a folder item tree through the
                        // service. That tree is reparented to the new root, and IsEnabledText is
                        // set only when it has children.
                        if (cm.Folders != null)
                        {
                            foreach (var folderCollection in cm.Folders)
                            {
                                var folderItem = CollectionService.Instance.GetCollectionFolders(folderCollection);
                                folderItem.Owner = child;
                                folderItem.IsEnabledText = folderItem.Children.Count > 0;
                                child.Children.Add(folderItem);
                            }
                        }

                        // The root is written out before it is added, so the converted data is
                        // stored even if nothing else is saved later.
                        child.Save();
                        Children.Add(child);
                    }

                    Utils.ShowInfoMessage(LogEventType.Info, "Collection File Converted:", "It was converted from the old format and copied it to 'Collections' folder");
                }
            }
        }
    }

    /// <summary>
    /// Asks for one folder, then asks whether audio files should be imported too. Only a Primary
    /// answer includes them; any other answer builds just the folder skeleton.
    /// </summary>
    private async void OnImportFolderStructure()
    {
        var storage = MainWindow.Instance.StorageProvider;

        var pickerPaths = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Select Folders To Import"
        });
        if (pickerPaths != null && pickerPaths.Count > 0)
        {
            var bWithAudio = await Utils.ShowQuestion("Import Folders With Audio Files also?", "Press 'NO' to Import the Blank Folder Structure only...");

            var folderPath = "";
            if (pickerPaths[0].Path.HostNameType != UriHostNameType.Basic)
                folderPath = pickerPaths[0].Path.LocalPath;
            else
                folderPath = Utils.UnescapeDataString(pickerPaths[0].Path.AbsolutePath);

            ImportFolder(folderPath, bWithAudio == ContentDialogResult.Primary);

            // Expands this node right away. The imported root itself is added later by
            // ImportFolder on the main thread.
            Expand();
        }
    }

    /// <summary>
    /// Builds a new collection root named after the folder and fills it on the task pool. Folder
    /// paths containing any of the listed cache markers are skipped. The markers are matched
    /// case-insensitively, except "__MACOSX", which is matched exactly.
    /// </summary>
    private void ImportFolder(string folder, bool isWithAudio)
    {
        if (folder.ToLower().Contains("_wfcache") || folder.ToLower().Contains("_localwfcache") || folder.ToLower().Contains("_bhcache") || folder.Contains("__MACOSX") || folder.ToLower().Contains("_bh3cache"))
            return;

        // The wait dialog shown here is hidden only in the finally block below, after the
        // background work ends.
        MainWindowViewModel.Instance.ShowWaitDialog($"Importing '{Path.GetFileName(folder)}' Folder Structure...");

        // The root is created on the calling thread but only populated in the background. It is
        // not attached to Children until the main-thread callback runs.
        var collectionRoot = new CollectionRoot
        {
            Id = Guid.NewGuid().ToString(),
            Title = Path.GetFileName(folder),
            Children = [],
            FontSize = FontSize,
            Owner = this,
            RemoveCollectionTitle = $"Remove Collection named '{Path.GetFileName(folder)}'"
        };

        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            // Waits one second before scanning starts.
            Thread.Sleep(1000);
            var imported = false;
            try
            {
                // The scanned folder becomes the single child of the root, giving root, then
                // folder, then subfolders. GetFolders returns null when enumerating the top folder
                // fails.
                var root = GetFolders(folder, collectionRoot, isWithAudio);
                if (root != null)
                    collectionRoot.Children.Add(root);
                imported = root != null;
            }
            catch { }
            finally
            {
                // Runs whether or not the scan succeeded, so the root is always added, expanded
                // and saved, and the wait dialog is always closed. The success message appears
                // only when a folder item was produced.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    Children.Add(collectionRoot);
                    collectionRoot.Expand();
                    collectionRoot.Save();
                    MainWindowViewModel.Instance.HideWaitDialog();
                    if (imported)
                        Utils.ShowInfoMessage(LogEventType.Info, "Folder Structure Imported:", $"Finished importing the folder with subfolders structure.");
                });
            }
        });
    }

    /// <summary>
    /// Recursively turns a disk folder into a CollectionFolderItem. Subfolders come first, then
    /// audio files when isWithAudio is set. Files are kept when their lowercase path ends with one
    /// of GeneralDataService.SoundExtensions.
    /// </summary>
    private IChildItemBase GetFolders(string folder, IChildItemBase parent, bool isWithAudio)
    {
        try
        {
            var files = Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly).Where(x => GeneralDataService.SoundExtensions.Any(x.ToLower().EndsWith)).ToList();
            var folders = Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly).ToList();

            var folderName = Path.GetFileName(folder);
            // The root of a drive has an empty file name, so the full path becomes the title. On
            // Windows, "C:\" stays "C:\".
            if (string.IsNullOrEmpty(folderName))
                folderName = folder;

            var folderItem = new CollectionFolderItem
            {
                Id = Guid.NewGuid().ToString(),
                Title = folderName,
                IsEnabledText = (files.Count > 0) || (folders.Count > 0),
                FontSize = FontSize,
                Owner = parent
            };

            // Cache-marker folders are skipped with the same test as in ImportFolder. Folders
            // flagged Hidden or System are skipped as well.
            foreach (var subFolder in folders)
            {
                if (subFolder.ToLower().Contains("_wfcache") || subFolder.ToLower().Contains("_localwfcache") || subFolder.ToLower().Contains("_bhcache") || subFolder.Contains("__MACOSX") || subFolder.ToLower().Contains("_bh3cache"))
                    continue;

                var info = new DirectoryInfo(subFolder);
                var isHidden = info.Attributes.HasFlag(FileAttributes.Hidden);
                var isSystemHidden = info.Attributes.HasFlag(FileAttributes.System);
                if (isHidden || isSystemHidden)
                    continue;

                // Recurses with the new folder item as owner. A subfolder that fails to enumerate
                // returns null and is left out.
                var subItem = GetFolders(subFolder, folderItem, isWithAudio);
                if (subItem != null)
                    folderItem.Children.Add(subItem);
            }

            if (isWithAudio)
            {

                foreach (var file in files)
                {
                    int stream = 0;
                    BASS_CHANNELINFO? info = null;
                    try
                    {
                        var curExt = Path.GetExtension(file);
                        // Opens the file as a decode-only stream, so nothing is played. A handle
                        // of 0 means BASS could not open the file, and the file is skipped.
                        stream = Bass.BASS_StreamCreateFile(file, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
                        if (stream == 0)
                            continue;

                        // Converts the stream length from bytes to seconds.
                        double lengthInSeconds = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));

                        // For extensions containing wma, mp4 or flac, channel info comes from
                        // BassTags reading the file. For all other files it comes from querying
                        // the open stream, and a failed query skips the file.
                        if (curExt.ToLower().Contains("wma") || curExt.ToLower().Contains("mp4") || curExt.ToLower().Contains("flac"))
                        {
                            var tagInformation = BassTags.BASS_TAG_GetFromFile(file);
                            if (tagInformation != null)
                                info = tagInformation.channelinfo;
                        }
                        else
                        {
                            info = new();
                            if (!Bass.BASS_ChannelGetInfo(stream, info))
                                continue;
                        }

                        // Channels, sample rate and original resolution are copied from the
                        // channel info. For "kick.wav" the Title is "kick.wav" and the Desc is
                        // "kick". The category and comment fields start empty.
                        var fileItem = new CollectionFileItem
                        {
                            Id = Guid.NewGuid().ToString(),
                            Title = Path.GetFileName(file),
                            FullPath = file,
                            Length = lengthInSeconds,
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
                            IsStayingOnSelect = false
                        };

                        folderItem.Children.Add(fileItem);
                    }
                    catch (Exception)
                    {
                        // Any exception while reading one file skips only that file, and the loop
                        // goes on with the next.
                        continue;
                    }
                    finally
                    {
                        // Frees every stream that was opened. This also happens on the continue
                        // paths, because finally runs for them too.
                        if (stream != 0)
                            _ = Bass.BASS_StreamFree(stream);
                    }
                }
            }

            return folderItem;

        }
        catch { }

        // Reached when enumerating the directory or building its item throws. The caller treats
        // null as "leave this folder out".
        return null;
    }

    /// <summary>
    /// Opens the collections folder through Utils.OpenUrl with its local path.
    /// </summary>
    private void OnShowCollectionsFolder()
    {
        Utils.OpenUrl(Utils.GetCollectionsFolder());
    }

    /// <summary>
    /// Moves the node with sourceId so that it sits just before the target when isTop is true, or
    /// just after it otherwise. Afterwards the affected collection roots are saved.
    /// </summary>
    public void OnReArrange(string sourceId, IChildItemBase target, bool isTop)
    {
        // The source is searched for through the whole tree below this node by Id. An unknown Id
        // silently does nothing.
        var source = FindChildById(sourceId, this);
        if (source == null)
            return;
        if (source == target)
        {
            Utils.ShowInfoMessage(LogEventType.Warn, "Same Folder:", "Items were dropped into the same folder");
            return;
        }
        // Refuses the drop when the target lies inside the source's own subtree, since moving a
        // folder into its descendant would detach it from the tree.
        var findTarget = FindChildById(target.Id, source);
        if (findTarget != null)
        {
            Utils.ShowInfoMessage(LogEventType.Warn, "Same SubFolder:", "Items were dropped into the same subfolder");
            return;
        }

        // The source's root has to be found now, because the move below changes source.Owner.
        var findRootSource = FindParent(source);
        // Dropped on its own parent: the source leaves that parent and becomes the parent's
        // sibling. For example, if the target is at index 2 in its owner and isTop is false, the
        // source is inserted at index 3.
        if (source.Owner == target)
        {
            target.Children.Remove(source);
            var index = target.Owner.Children.IndexOf(target);
            source.Owner = target.Owner;
            if (isTop)
                target.Owner.Children.Insert(index, source);
            else
                target.Owner.Children.Insert(index + 1, source);
            target.IsEnabledText = (target.Children.Count > 0);
            target.Owner.IsEnabledText = true;
        }
        else
        {
            // Same owner: the source is removed first and the target's index is read afterwards,
            // because removal can shift it. With the source at 1 and the target at 3, the target
            // moves to 2, so isTop inserts at 2.
            if (source.Owner == target.Owner)
            {
                target.Owner.Children.Remove(source);
                var index = target.Owner.Children.IndexOf(target);
                if (isTop)
                    target.Owner.Children.Insert(index, source);
                else
                    target.Owner.Children.Insert(index + 1, source);
            }
            else
            {
                //remove from old folder
                source.Owner.Children.Remove(source);
                source.Owner.IsEnabledText = (source.Owner.Children.Count > 0);
                //assign new owner
                source.Owner = target.Owner;
                //paste to position of target
                var index = target.Owner.Children.IndexOf(target);
                if (isTop)
                    target.Owner.Children.Insert(index, source);
                else
                    target.Owner.Children.Insert(index + 1, source);
                target.Owner.IsEnabledText = (target.Owner.Children.Count > 0);
            }
        }


        // The source root is found before the move and the target root after it. A root found by
        // both is saved only once.
        var findRootTarget = FindParent(target);
        if (findRootTarget != null)
        {
            ((CollectionRoot)findRootTarget).Save();
            if ((findRootSource != null) && (findRootTarget != findRootSource))
                ((CollectionRoot)findRootSource).Save();
        }
    }

    /// <summary>
    /// Moves the node with sourceId into the target as its last child, then saves the collection
    /// roots involved.
    /// </summary>
    public void OnMove(string sourceId, IChildItemBase target)
    {
        var source = FindChildById(sourceId, this);
        if (source != null)
        {
            // Dropping onto itself, or onto the folder that already owns it, changes nothing and
            // only shows a warning.
            if ((source == target) || (source.Owner == target))
            {
                Utils.ShowInfoMessage(LogEventType.Warn, "Same Folder:", "Just dragged back to itself.  No changes were made.");
                return;
            }
            if (FindChildById(target.Id, source) != null)
            {
                Utils.ShowInfoMessage(LogEventType.Warn, "Same SubFolder:", "Items were dropped into the same subfolder");
                return;
            }
            var findRootSource = FindParent(source);
            // The source is added to the target before it is removed from its old owner. The check
            // above guarantees the two owners differ, so the removal cannot affect the new
            // position.
            target.Children.Add(source);
            target.IsEnabledText = true;
            if (source.Owner != null)
            {
                source.Owner.Children.Remove(source);
                source.Owner.IsEnabledText = (source.Owner.Children.Count > 0);
            }
            source.Owner = target;

            var findRootTarget = FindParent(target);
            if (findRootTarget != null)
            {
                ((CollectionRoot)findRootTarget).Save();
                if ((findRootSource != null) && (findRootTarget != findRootSource))
                    ((CollectionRoot)findRootSource).Save();
            }
        }
    }

    /// <summary>
    /// Climbs the Owner chain until it reaches a CollectionRoot. A root passed in returns itself,
    /// and a node with no root above it yields null.
    /// </summary>
    private IChildItemBase FindParent(IChildItemBase child)
    {
        if (child is CollectionRoot root)
            return root;

        var findParent = child;
        do
        {
            findParent = findParent.Owner;
        } while ((findParent != null) && (findParent is not CollectionRoot));

        return findParent;
    }

    /// <summary>
    /// Depth-first search in pre-order that checks the parent before its children and returns the
    /// first node whose Id matches. It returns null when no node matches.
    /// </summary>
    private IChildItemBase FindChildById(string id, IChildItemBase parent)
    {
        if (parent.Id == id)
            return parent;

        if (parent.Children != null)
        {
            foreach (var child in parent.Children)
            {
                var found = FindChildById(id, child);
                if (found != null)
                    return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces Children with a new collection ordered by Title using the default string comparer.
    /// After the collapse and expand, each root sorts its own folders.
    /// </summary>
    private void OnSortCollection()
    {
        var col = Children.OrderBy(x => x.Title).ToList();
        Children = [.. col];
        Collapse();
        Expand();

        foreach (var child in Children)
            ((CollectionRoot)child).OnSortFolder();
    }

    /// <summary>
    /// When the collections folder holds no .col file but the legacy libraryDefault.lib exists, the
    /// user is offered a conversion. In every other case a new empty collection is added at once.
    /// </summary>
    private void OnAddCollection()
    {
        var collectionsFolderPath = Utils.GetCollectionsFolder();
        var oldFolderPath = Utils.GetOldDocumentFolder();

        var oldLibraryPath = Path.Combine(oldFolderPath, "libraryDefault.lib");

        var isCollectionFileExist = Directory.GetFiles(collectionsFolderPath, "*.col").Length > 0;

        var isOldDefaultLibraryExist = File.Exists(oldLibraryPath);

        if (!isCollectionFileExist && isOldDefaultLibraryExist)
        {
            // The continuation runs after the dialog closes. A Primary answer converts the legacy
            // file. Any other answer schedules ContinueAddCollection back onto the main thread.
            Utils.ShowQuestion("Legacy Collection Found:", "Would you like to convert the old 5.x collection to the new format?\r\nPress 'No' to just create a new one.\r\n\r\nFYI:  You can always choose to Import the 'libraryDefault.lib' file later from the 'Collections' menu.")
                .ContinueWith(result =>
                {
                    if (result.Result == ContentDialogResult.Primary)
                    {
                        //import Legacy Collection
                        ImportLegacyCollection(oldLibraryPath);
                    }
                    else
                    {
                        //continue
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => ContinueAddCollection());
                    }
                });
        }
        else
            ContinueAddCollection();

    }

    /// <summary>
    /// Pauses the sound player, then picks the first free title on the task pool and adds the new
    /// root on the main thread.
    /// </summary>
    private void ContinueAddCollection()
    {
        MainWindowViewModel.Instance.soundPlayer.Pause();

        Expand();

        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            // Tries "Collection 01", then "Collection 02", and so on until IsExistsTitle rejects
            // none. The D2 format pads to two digits, so 3 gives "Collection 03" and 100 gives
            // "Collection 100".
            var cnt = 1;
            string newTitle = $"Collection {cnt:D2}";
            while (IsExistsTitle(newTitle))
            {
                cnt++;
                newTitle = $"Collection {cnt:D2}";
            }
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // The new root is marked IsNewCreated and is not saved here.
                NewCollectionName = newTitle;
                //add new collection
                var child = new CollectionRoot
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = newTitle,
                    IsShowHide = true,
                    FontSize = FontSize,
                    Owner = this,
                    RemoveCollectionTitle = $"Remove Collection named '{newTitle}'",
                    IsNewCreated = true,
                };


                Children.Add(child);
                Expand();
            });
        });
    }

    /// <summary>
    /// Analysis runs on the task pool and tree changes run on the main thread. A missing file, or
    /// an analysis that returns false, adds nothing and shows no message.
    /// </summary>
    private void ImportLegacyCollection(string legacyFilePath)
    {
        if (File.Exists(legacyFilePath))
        {
            Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
            {
                if (CollectionService.Instance.AnalysisOldCollectionFile(legacyFilePath, out var rootCollections))
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        foreach (var cm in rootCollections)
                        {
                            // As in the file import, a clashing title gets "_Old" appended once
                            // before the root is built and saved.
                            if (Children.Where(x => x.Title == cm.Title).FirstOrDefault() != null)
                                cm.Title += "_Old";

                            var child = new CollectionRoot
                            {
                                Id = Guid.NewGuid().ToString(),
                                Title = cm.Title,
                                Children = [],
                                FontSize = FontSize,
                                Owner = this,
                                RemoveCollectionTitle = $"Remove Collection Named '{cm.Title}'",
                            };
                            if (cm.Folders != null)
                            {
                                foreach (var folderCollection in cm.Folders)
                                {
                                    var folderItem = CollectionService.Instance.GetCollectionFolders(folderCollection);
                                    folderItem.Owner = child;
                                    folderItem.IsEnabledText = folderItem.Children.Count > 0;
                                    child.Children.Add(folderItem);
                                }
                            }

                            child.Save();
                            Children.Add(child);
                        }

                        Utils.ShowInfoMessage(LogEventType.Info, "Legacy Collection File Converted:", "It was converted from the old format and copied to 'Collections' folder");

                    });
                }
            });
        }
    }

    /// <summary>
    /// Saves every collection root in turn.
    /// </summary>
    public void Save()
    {
        foreach (var child in Children)
            ((CollectionRoot)child).Save();
    }
}

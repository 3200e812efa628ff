/*
 * Holds the top level of a tree of collections, where each child is a CollectionRoot that owns
 * folder items, which in turn own nested folders and CollectionFileItem entries. Commands created
 * in the constructor drive the user actions: adding, sorting, clearing, opening the folder and two
 * import paths. The file import reads a collection through CollectionService, falls back to an
 * old-format parser, and saves each new root. The folder import scans the disk on the task pool
 * and attaches the result on the main thread. OnReArrange and OnMove relocate nodes for drag and
 * drop, then save every root the move touched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.Views;
using CollectionRoot = elvezo.Models.NodeTree.CollectionRoot;
using CollectionFolderItem = elvezo.Models.NodeTree.CollectionFolderItem;

namespace elvezo.Models.PeekTree;

public class CollectionModel : ParentItemBase, ICollectionModel
{
    /// <summary>
    /// Public field set by OnAddCollection to the title it generated, on the main thread, just
    /// before the matching root is added to Children.
    /// </summary>
    public string NewCollectionName = "";
    
    public ICommand AddCollectionCommand { get; }
    public ICommand SortCollectionCommand { get; }
    public ICommand ShowCollectionsFolderCommand { get; }
    public ICommand ImportFolderStructureCommand { get; }
    public ICommand ImportCollectionFileCommand { get; }
    public ICommand MarkAsUnTransferedCommand { get; }
    public ICommand RemoveAllCollectionsCommand { get; }
    
    /// <summary>
    /// Each command wraps one private handler; the async void handlers run to completion on their
    /// own after the command returns.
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
    }
    
    /*
     * rename files
     */
    public void RenameFiles(Dictionary<string, string> oldNewFiles)
    {
        // The foreach casts every child to CollectionRoot, so any other child type in Children
        // would throw InvalidCastException here and in the other loops of this class.
        foreach (CollectionRoot childItem in Children)
        {
            childItem.RenameFiles(oldNewFiles);
        }
    }

    /*
     * clear green lines
     */
    public void ClearGreenLines()
    {
        foreach (CollectionRoot childItem in Children)
        {
            childItem.ClearGreenLines();
        }
    }

    /*
     * Remove all collections
     */
    private async void OnRemoveAllCollections()
    {
        // Only the Primary button counts as confirmation; any other result leaves both the stored
        // collections and the tree untouched.
        ContentDialogResult dialogResult = await Utils.ShowQuestion( "Are you sure you want to Remove All Collections?", "This action can NOT be undone.");
        if (dialogResult == ContentDialogResult.Primary)
        {
            foreach (CollectionRoot childItem in Children)
            {
                // The stored collection behind each root is removed first; Children is cleared
                // only after the loop, because changing the collection while foreach enumerates it
                // throws.
                CollectionService.Instance.Remove(childItem.GetCollectionPath());
            }
            Children.Clear();
        }
    }
    
    /*
     * Mark as un-transferred
     */
    private void OnMarkAsUnTransfered()
    {
        foreach (CollectionRoot childItem in Children)
        {
            childItem.OnMarkAsUnTransfered();
        }
    }
    
    /*
     * Import a collection file, converting it from the old format if needed
     */
    private async void OnImportCollectionFile()
    {
        // Single-file picker limited to .col and .lib; it returns an empty list when the user
        // cancels.
        IReadOnlyList<IStorageFile> pickerPaths = await ((TopLevel)MainWindow.Instance).StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions()
        {
            AllowMultiple = false, 
            Title = "Select a Collection File",
            FileTypeFilter = new List<FilePickerFileType>() 
            { 
                new FilePickerFileType("Collection Files")
                {
                    Patterns = new string[] { "*.col", "*.lib" }
                }
            }
        });
        if (pickerPaths != null && pickerPaths.Count > 0)
        {
            // The picked file's URI path is percent-escaped, for example a space arrives as %20,
            // so it is unescaped before being used as a file system path.
            string collectionFile = Utils.UnescapeDataString(pickerPaths[0].Path.AbsolutePath);
            // The as cast yields null both when Open fails and when it returns something other
            // than a RootCollection; either case falls through to the old-format parser in the
            // else branch.
            RootCollection root = CollectionService.Instance.Open(typeof(RootCollection), collectionFile, false) as RootCollection;
            if (root != null)
            {
                // Duplicates are detected by exact title match against the existing roots only;
                // ids are not compared.
                IChildItemBase oldItem = Children.Where(x => x.Title == root.Title).FirstOrDefault();
                if (oldItem == null)
                {
                    // A new collection with the imported title and folders is built here and saved
                    // before it is added.
                    CollectionRoot newItem = new CollectionRoot()
                    {
                        Id = Guid.NewGuid().ToString(),
                        Title = root.Title,
                        Children = new ObservableCollection<IChildItemBase>(),
                        FontSize = FontSize,
                        Owner = this,
                        RemoveCollectionTitle = $"Remove Collection Named '{root.Title}'"
                    };
                    if (root.Folders != null)
                    {
                        foreach (FolderCollection subFolder in root.Folders)
                        {
                            // Each stored folder is converted into a folder item subtree, then
                            // re-owned by the new root so upward walks such as FindParent reach
                            // it.
                            CollectionFolderItem folderItem = CollectionService.Instance.GetCollectionFolders(subFolder);
                            folderItem.Owner = newItem;
                            // A folder is text-enabled only when it has at least one child,
                            // matching how folder items are flagged elsewhere in this class.
                            folderItem.IsEnabledText = folderItem.Children.Count > 0;
                            newItem.Children.Add(folderItem);
                        }
                    }
                    newItem.Save();
                    
                    // Either branch leaves the imported collection at the top of the list.
                    if (Children.Count > 0)
                    {
                        Children.Insert(0, newItem);
                    }   
                    else
                    {
                        Children.Add(newItem);
                    }
                }
                else
                {
                    // On a title clash nothing is imported or saved; the user only gets a warning.
                    Utils.ShowInfoMessage( LogEventType.Warning, $"Already exist the Collection that have the '{root.Title}'!");
                }
            }
            else
            {
                // The old format can hold several collections, and each one becomes its own root.
                bool ret = CollectionService.Instance.AnalysisOldCollectionFile(collectionFile, out List<RootCollection> collections);
                if (ret == true)
                {
                    foreach (RootCollection collection in collections)
                    {
                        IChildItemBase oldItem = Children.Where(x => x.Title == collection.Title).FirstOrDefault();
                        // A clash is resolved by appending the suffix once, for example "Drums"
                        // becomes "Drums_Old"; the new title is not checked again.
                        if (oldItem != null)
                        {
                            collection.Title = $"{collection.Title}_Old"; 
                        }
                        CollectionRoot newItem = new CollectionRoot()
                        {
                            Id = Guid.NewGuid().ToString(),
                            Title = collection.Title,
                            Children = new ObservableCollection<IChildItemBase>(),
                            FontSize = FontSize,
                            Owner = this,
                            RemoveCollectionTitle = $"Remove Collection Named '{collection.Title}'"
                        };
                        
                        if (collection.Folders != null)
                        {
                            foreach (FolderCollection subFolder in collection.Folders)
                            {
                                CollectionFolderItem folderItem = CollectionService.Instance.GetCollectionFolders(subFolder);
                                folderItem.Owner = newItem;
                                folderItem.IsEnabledText = folderItem.Children.Count > 0;
                                newItem.Children.Add(folderItem);
                            }
                        }
                        
                        newItem.Save();
                        // Unlike the single-file path, converted collections are appended at the
                        // end of the list.
                        Children.Add(newItem);
                    }
                    
                    Utils.ShowInfoMessage(LogEventType.Information,
                        "Collection File Converted:",
                        "It was converted from the old format and copied it to 'Collections' folder");
                }
            }
        }
    }
    
    /*
     * Import the folder structure as a collection
     */
    private async void OnImportFolderStructure()
    {
        // Single-folder picker; cancelling gives an empty list and the pattern check below skips
        // everything.
        IReadOnlyList<IStorageFolder> pickerPaths = await ((TopLevel)MainWindow.Instance).StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions() 
            { 
                AllowMultiple = false, 
                Title = "Select Folders To Import"
            });
        if (pickerPaths is { Count: > 0 })
        {
            // Primary means audio files are scanned too; any other result, including dismissing
            // the dialog, imports the empty folder structure only.
            ContentDialogResult dialogResult = await Utils.ShowQuestion("Import Folders With Audio Files also?", "Press 'NO' to Import the Blank Folder Structure only...");
            bool isWithAudio = dialogResult == ContentDialogResult.Primary;

            string folder = Utils.UnescapeDataString(pickerPaths[0].Path.AbsolutePath);
            // ImportFolder returns as soon as the background scan is scheduled, so Expand and the
            // finished message below run before the scan has actually completed.
            ImportFolder(folder, isWithAudio);
            Expand();
            Utils.ShowInfoMessage(LogEventType.Information,
                "Folder Structure Imported:",
                "Finished importing the folder with subfolders structure.");
        }
    }
    
    /*
     * Import folder structure, optionally with audio files
     */
    private void ImportFolder(string folder, bool isWithAudio)
    {
        // Cache folders are skipped by substring match on the lowercased path; only "__MACOSX" is
        // matched case-sensitively. Returning here happens before the wait dialog is shown, so
        // nothing is left open.
        if (folder.ToLower().Contains("_wfcache") ||
            folder.ToLower().Contains("_localwfcache") ||
            folder.ToLower().Contains("_bhcache") ||
            folder.Contains("__MACOSX") ||
            folder.ToLower().Contains("_bh3cache"))
        {
            return;
        }
        MainWindowViewModel.Instance.ShowWaitDialog($"Importing '{Path.GetFileName(folder)}' Folder Structure...", "Please Wait");
        
        // The root is created on the calling thread and is not yet in Children; it stays invisible
        // until the main-thread step below adds it.
        CollectionRoot collectionRoot = new CollectionRoot()
        {
            Id = Guid.NewGuid().ToString(),
            Title = Path.GetFileName(folder),
            Children = new ObservableCollection<IChildItemBase>(),
            FontSize = FontSize,
            Owner = this,
            RemoveCollectionTitle = $"Remove Collection named '{Path.GetFileName(folder)}'"
        };
        
        // The directory walk and BASS file probing run on the task pool so the UI thread stays
        // responsive while the wait dialog is shown.
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        { 
            Thread.Sleep(1000);
            try
            {
                // GetFolders returns one folder item for the selected folder itself, so the new
                // root holds a single child that wraps the whole scanned tree. A null result,
                // meaning the top folder could not be read, leaves the root empty.
                IChildItemBase childItem = GetFolders(folder, collectionRoot, isWithAudio);
                if (childItem != null)
                {
                    collectionRoot.Children.Add(childItem);
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                // Running in finally makes sure the root is added, saved and the wait dialog
                // hidden even when the scan throws, in which case an empty collection is still
                // added and saved.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    Children.Add(collectionRoot);
                    collectionRoot.Expand();
                    collectionRoot.Save();
                    MainWindowViewModel.Instance.HideWaitDialog();
                });
            }
        });
    }

    /*
     * Get folder structures
     */
    private IChildItemBase GetFolders(string folder, IChildItemBase parent, bool isWithAudio)
    {
        // Any exception while listing this folder, such as an access error, is swallowed and
        // yields null, so the folder and everything under it are left out while its siblings are
        // still imported.
        try
        {
            // Files are kept when their lowercased name ends with any entry of SoundExtensions.
            // They are listed even without audio import, because their count feeds IsEnabledText.
            List<string> files = Directory
                .EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                .Where(x => GeneralDataService.SoundExtensions.Any(x.ToLower().EndsWith)).ToList();
            List<string> folders = Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly).ToList();
            
            string title = Path.GetFileName(folder);
            // Path.GetFileName returns an empty string for a root path such as "C:\" or "/", so
            // the full path is used as the title instead.
            if (string.IsNullOrEmpty(title))
            {
                title = folder;
            }
            // IsEnabledText is computed from the raw listings, so a folder that holds only cache,
            // hidden or system subfolders is still flagged as enabled.
            CollectionFolderItem fileItem = new CollectionFolderItem()
            {
                Id = Guid.NewGuid().ToString(),
                Title = title,
                IsEnabledText = files.Count > 0 || folders.Count > 0,
                FontSize = FontSize,
                Owner = parent,
            };
        
            foreach (string subFolder in folders)
            {
                // Same cache-folder filter as in ImportFolder, applied to every subfolder at each
                // level of the recursion.
                if (subFolder.ToLower().Contains("_wfcache") ||
                    subFolder.ToLower().Contains("_localwfcache") ||
                    subFolder.ToLower().Contains("_bhcache") ||
                    subFolder.Contains("__MACOSX") ||
                    subFolder.ToLower().Contains("_bh3cache"))
                {
                    continue;
                }
                DirectoryInfo dirInfo = new DirectoryInfo(subFolder);
                // Hidden or system subfolders are skipped by testing their attribute flags.
                bool isHidden = (dirInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
                bool isSystem = (dirInfo.Attributes & FileAttributes.System) == FileAttributes.System;
                if (isHidden || isSystem)
                {
                    continue;
                }
                // The recursion passes the new folder item as the parent, so each child's Owner
                // points to its real folder item.
                IChildItemBase childItem = GetFolders(subFolder, fileItem, isWithAudio);
                if (childItem != null)
                {
                    fileItem.Children.Add(childItem);
                }
            }

            if (isWithAudio)
            {
                foreach (string file in files)
                {
                    // channel and stream are declared outside the try so that the finally block
                    // can see the stream handle.
                    BASS_CHANNELINFO channel = null;
                    int stream = 0;
                    try
                    {
                        string ext = Path.GetExtension(file);
                        // A decode-only stream reads the file without playing it; offset 0 and
                        // length 0 open the whole file. A handle of 0 means BASS could not open
                        // it.
                        stream = Bass.BASS_StreamCreateFile(file, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
                        if (stream == 0)
                        {
                            // continue from inside the try still runs the finally block, which
                            // does nothing here because stream is 0.
                            continue;
                        }
                        // Duration in seconds is derived from the stream's byte length.
                        double time = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));
                        // For wma, mp4 and flac the channel details come from the tag reader
                        // instead of the stream. Contains on the extension means ".flac" and
                        // ".FLAC" both match.
                        if (ext.ToLower().Contains("wma") || ext.ToLower().Contains("mp4") ||
                            ext.ToLower().Contains("flac"))
                        {
                            TAG_INFO tagInfo = BassTags.BASS_TAG_GetFromFile(file);
                            // When no tag info is returned, channel stays null, reading
                            // channel.chans below throws, and the catch skips the file.
                            if (tagInfo != null)
                            {
                                channel = tagInfo.channelinfo;
                            }
                        }
                        else
                        {
                            channel = new BASS_CHANNELINFO();
                            // BASS_ChannelGetInfo fills the passed object; a false return skips
                            // the file.
                            if (!Bass.BASS_ChannelGetInfo(stream, channel))
                            {
                                continue;
                            }
                        }

                        // Channel count, sample rate and original bit depth come from the channel
                        // info, and the description defaults to the file name without its
                        // extension.
                        CollectionFileItem collectionFile = new CollectionFileItem()
                        {
                            Id = Guid.NewGuid().ToString(),
                            Title = Path.GetFileName(file),
                            FullPath = file,
                            Length = time,
                            Channels = channel.chans,
                            Sample = channel.freq,
                            Bit = channel.origres,
                            Desc = Path.GetFileNameWithoutExtension(file),
                            Cat = "",
                            SubCat = "",
                            Comments = "",
                            IsSplit = -1,
                            IsCloudPacks = 0,
                            IsStrata = 0,
                            IsShowHide = true,
                            FontSize = FontSize,
                            Owner = fileItem
                        };
                        fileItem.Children.Add(collectionFile);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    finally
                    {
                        // Every stream that was created is freed here, including files skipped by
                        // continue or by an exception.
                        if (stream != 0)
                        {
                            Bass.BASS_StreamFree(stream);
                        }
                    }
                }
            }

            // The item is returned even when it has no children, so empty folders still appear in
            // the imported structure.
            return fileItem;
        }
        catch
        {
            // ignored
        }
        return null;
    }

    /*
     * Open collections folder
     */
    private void OnShowCollectionsFolder()
    {
        // Opens the collections folder through OpenUrl, which receives a folder path here.
        Utils.OpenUrl(Utils.GetCollectionsFolder());
    }
    
    /*
     * Rearrange child item
     */
    public void OnReArrange(string sourceId, IChildItemBase target, bool isTop)
    {
        IChildItemBase source = FindChildById(sourceId, this);
        if (source == null)
        {
            return;
        }
        
        if (source == target)
        {
            Utils.ShowInfoMessage(LogEventType.Warning, "Can't be Moved to Same Node");
            return;
        }

        // Searching for target inside source's subtree catches moves that would make a node its
        // own ancestor.
        IChildItemBase sub = FindChildById(target.Id, source);
        if (sub != null)
        {
            // Can't be Moved to Sub Node!
            Utils.ShowInfoMessage(LogEventType.Warning, "Can't be Moved to Sub Node");
            return; 
        }
        
        
        // The old root has to be captured before any Owner is changed; afterwards
        // FindParent(source) would return the destination root.
        IChildItemBase oldRoot = FindParent(source);
        // Case where source is a direct child of target: source leaves target and becomes target's
        // sibling. Example: folder F holds S, and S lands just above or below F in F's parent.
        if (source.Owner == target)
        {
            target.Children.Remove(source);
            int index = target.Owner.Children.IndexOf(target);
            source.Owner = target.Owner;
            if (isTop)
            {
                target.Owner.Children.Insert(index, source);
            }
            else
            {
                target.Owner.Children.Insert(index+1, source);
            }

            // target may now be empty, so its flag is recomputed; its owner just received source,
            // so it is enabled.
            target.IsEnabledText = target.Children.Count > 0;
            target.Owner.IsEnabledText = true;
        }
        else if (source.Owner == target.Owner)
        {
            // Same-parent reorder: target's index is read after removing source, because the
            // removal shifts the positions. Example: [A,S,T], moving S below T gives [A,T], T at
            // 1, insert at 2, result [A,T,S].
            int sourceIndex = source.Owner.Children.IndexOf(source);
            target.Owner.Children.Remove(source);
            int index = target.Owner.Children.IndexOf(target);
            if (isTop)
            {
                target.Owner.Children.Insert(index, source);
            }
            else
            {
                target.Owner.Children.Insert(index+1, source);
            }
        }
        else
        {
            // General case: source is detached from its old parent, whose flag is recomputed, and
            // inserted next to target in target's parent.
            source.Owner.Children.Remove(source);
            source.Owner.IsEnabledText = source.Owner.Children.Count > 0;
            source.Owner = target.Owner;
            int index = target.Owner.Children.IndexOf(target);
            if (isTop)
            {
                target.Owner.Children.Insert(index, source);
            }
            else
            {
                target.Owner.Children.Insert(index+1, source);
            }

            target.Owner.IsEnabledText = target.Owner.Children.Count > 0;
        }
        
        // Names are swapped: sourceRoot is the root of target, and targetRoot is the root source
        // had before the move, so both the destination and the origin roots are saved.
        IChildItemBase sourceRoot = FindParent(target);
        IChildItemBase targetRoot = oldRoot;
        // When target has no CollectionRoot above it nothing is saved. The old root is saved only
        // when it differs from the new one, so a move within one collection saves it once.
        if (sourceRoot != null)
        {
            ((CollectionRoot)sourceRoot).Save();
            if (targetRoot != null && sourceRoot != targetRoot)
            {
                ((CollectionRoot)targetRoot).Save();
            }
        }
    }
    
    /*
     * Move child item
     */
    public void OnMove(string sourceId, IChildItemBase target)
    {
        IChildItemBase source = FindChildById(sourceId, this);
        if (source != null)
        {
            if (source == target || source.Owner == target)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Can't be Moved to Same Node");
                return;
            }
            if (FindChildById(target.Id, source) != null)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "Can't be Moved to Sub Node");
                return;
            }
            IChildItemBase oldRoot = FindParent(source);
            // source is added to target before it is removed from its old owner, and that removal
            // relies on Owner still pointing to the old parent, so Owner is reassigned only
            // afterwards.
            target.Children.Add(source);
            ParentItemBase parentItem = target as ParentItemBase;
            target.IsEnabledText = true;
            if (source.Owner != null)
            {
                source.Owner.Children.Remove(source);
                source.Owner.IsEnabledText = source.Owner.Children.Count > 0;
            }

            source.Owner = target;

            // The root the item left was found before Owner was reassigned, so both the new and
            // the old roots are saved here.
            IChildItemBase sourceRoot = FindParent(target);
            IChildItemBase targetRoot = oldRoot;
            if (sourceRoot != null)
            {
                ((CollectionRoot)sourceRoot).Save();
                if (targetRoot != null && sourceRoot != targetRoot)
                {
                    ((CollectionRoot)targetRoot).Save();
                }
            }
        }
    }

    /*
     * find parent
     */
    private IChildItemBase FindParent(IChildItemBase child)
    {
        // A root is its own parent here, so moves that target a root resolve to that root.
        if (child is CollectionRoot)
        {
            return child;
        }
        IChildItemBase owner = child;
        do
        {
            owner = owner.Owner;
        } while (owner != null && owner is not CollectionRoot);

        return owner;
    }
    
    /*
     * find child by id
     */
    private IChildItemBase FindChildById(string id, IChildItemBase parent)
    {
        if (parent.Id == id)
        {
            return parent;
        }

        if (parent.Children != null)
        {
            foreach (IChildItemBase child in parent.Children)
            {
                IChildItemBase result = FindChildById(id, child);
                if (result != null)
                {
                    return result;
                }
            }
        }
        return null;
    }

    /*
     * sort collection
     */
    private void OnSortCollection()
    {
        // OrderBy is stable and uses the default string comparer, so roots with equal titles keep
        // their relative order.
        List<IChildItemBase> sortItems = Children.OrderBy(x => x.Title).ToList();
        // A new collection instance replaces Children instead of reordering the existing one, so
        // anything holding the previous instance no longer sees the sorted list.
        Children = new ObservableCollection<IChildItemBase>(sortItems);
        Collapse();
        Expand();
        // After the roots are reordered, each root sorts its own folders.
        foreach (CollectionRoot root in Children)
        {
            root.OnSortFolder();
        }
    }

    /*
     * add new collection
     */
    private void OnAddCollection()
    {
        MainWindowViewModel.Instance.soundPlayer.Pause();
        Expand();
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () => 
        { 
            int index = 1;
            string newTitle = $"Collection {index:D2}";
            while (IsExistsTitle(newTitle))
            {
                index++;
                newTitle = $"Collection {index:D2}"; 
            }
            // The root is built and added on the main thread because Children is bound to the UI.
            // It is flagged IsNewCreated and is not saved here.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => 
            {
                NewCollectionName = newTitle;
                CollectionRoot root = new CollectionRoot()
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = newTitle,
                    IsShowHide = true,
                    FontSize = FontSize,
                    Owner = this,
                    RemoveCollectionTitle = $"Remove Collection named '{newTitle}'",
                    IsNewCreated = true
                };
                Children.Add(root);
                Expand();
            });
        });
    }

    /*
     * save all collections
     */
    public void Save()
    {
        foreach (CollectionRoot root in Children)
        {
            root.Save();
        }
    }
    
}

/*
 * Manages one collection as a tree: CollectionFolderItem children hold nested folders and
 * CollectionFileItem sounds, and the commands here edit, import, export, sort or search that tree.
 * After most edits the tree is written out by Save. Save rebuilds a RootCollection through
 * GetModel and GetChildren, reusing and refreshing each node's cached Model, and hands it to
 * CollectionService as "<Title>.col" in the collections folder. A file's IsShowHide flag is stored
 * as IsExported = !IsShowHide: import and MarkAsUnTransfered set it to true, and a successful
 * export copy clears it. Creating a database gathers the tree's folder and file keys on a pool
 * thread and copies matching data into a new database file.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dock.Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.Views;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;

namespace elvezo.Models.NodeTree;

/// <summary>
/// Through IEditableObject, BeginEdit records the title and EndEdit removes the .col saved under
/// that old title, cleans the new title into a valid file name and saves again. Several methods
/// cast every direct child to CollectionFolderItem, so any other child type makes them throw.
/// </summary>
public class CollectionRoot : ParentItemBase, ICollectionItem, IEditableObject
{
    private string _RemoveCollectionTitle;
    public string RemoveCollectionTitle
    {
        get => _RemoveCollectionTitle;
        set => this.RaiseAndSetIfChanged(ref _RemoveCollectionTitle, value);
    }

    public ICommand AddFolderCommand { get; }
    public ICommand RemoveRootCommand { get; }
    public ICommand SortFolderCommand { get; }
    public ICommand ExportCollectionCommand { get; }
    public ICommand ImportFolderStructureCommand { get; }
    public ICommand ShowContentsCommand { get; } 
    public ICommand RemoveOfflineMediaCommand { get; }

    public ICommand CreateDBFromCollectionCommand { get; }
    public ICommand MarkAsUnTransferedCommand { get; }
    /// <summary>
    /// Set by OnAddFolder to the title it generated last.
    /// </summary>
    public string NewFolderName = "";
    /// <summary>
    /// Persisted form of this tree. GetModel creates it lazily, then refreshes and reuses it on
    /// every save.
    /// </summary>
    public RootCollection Model;
    /// <summary>
    /// When true, the next EndEdit adds a default "Folder 01" child and resets the flag, so this
    /// happens only once.
    /// </summary>
    public bool IsNewCreated = false;

    public CollectionRoot()
    {
        AddFolderCommand = ReactiveCommand.Create(OnAddFolder);
        RemoveRootCommand = ReactiveCommand.Create(OnRemoveRoot);
        SortFolderCommand = ReactiveCommand.Create(OnSortFolder);
        ExportCollectionCommand = ReactiveCommand.Create(OnExportCollection);
        ImportFolderStructureCommand = ReactiveCommand.Create(OnImportFolderStructure);
        ShowContentsCommand = ReactiveCommand.Create(OnShowContents);
        RemoveOfflineMediaCommand = ReactiveCommand.Create(OnRemoveOfflineMedia);
        CreateDBFromCollectionCommand = ReactiveCommand.Create(OnCreateDBFromCollection);
        MarkAsUnTransferedCommand = ReactiveCommand.Create(OnMarkAsUnTransfered);

        // Keeps Model.IsExpanded in step with the view between saves; GetModel also copies it at
        // save time.
        PropertyChanged += CollectionRoot_PropertyChanged;
    }
    private void CollectionRoot_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsExpanded")
        {
            if (this.Model != null && this.Model.IsExpanded != IsExpanded)
            {
                // Update the model's expanded state if it is different
                this.Model.IsExpanded = IsExpanded;
            }
        }
    }

    /// <summary>
    /// Passes the old-to-new path map to each top-level folder, which applies it to its own
    /// subtree.
    /// </summary>
    public void RenameFiles(Dictionary<string, string> oldNewFiles)
    {
        foreach (var node in Children)
        {
            CollectionFolderItem folderItem = (CollectionFolderItem)node;
            folderItem.RenameFiles(oldNewFiles);
        }
    }
    /// <summary>
    /// Walks each folder's subtree depth-first with an explicit stack instead of recursion, setting
    /// IsShowHide on every folder and file, which GetChildren saves as IsExported = false, and then
    /// saves.
    /// </summary>
    public void OnMarkAsUnTransfered()
    {
        foreach (CollectionFolderItem folderItem in Children)
        {
            // Mark foldaer and children as untransfered
            Stack<IChildItemBase> items = new Stack<IChildItemBase>();
            items.Push(folderItem);
            while (items.Count > 0)
            {
                IChildItemBase child = items.Pop();
                CollectionFileItem? fileItem = child as CollectionFileItem;
                if (fileItem != null)
                {
                    fileItem.IsShowHide = true;
                }
                else if (child is CollectionFolderItem folder)
                {
                    folder.IsShowHide = true;
                }
                // Push order reverses the visiting order, which does not matter here because each
                // node only has a flag set.
                foreach (IChildItemBase childChild in child.Children)
                {
                    items.Push(childChild);
                }
            }
        }
        Save();
    }
    /// <summary>
    /// Asks for confirmation and refuses an existing file. It then shows a progress dialog and
    /// creates an empty database. In its completion callback it gathers the keys and copies data
    /// off the UI thread. Every exit path after the dialog opens schedules HideProgressDialog back
    /// on the main thread.
    /// </summary>
    private async void OnCreateDBFromCollection()
    {
        var mw = (MainWindowViewModel.Instance as MainWindowViewModel);
        // Returns early when the main window reports database work already in progress.
        if (mw != null && mw.IsDBProcessing(true))
        {
            return;
        }
        var result = await Utils.ShowQuestion($"Create DB Named '{Title}' from this Collection?", "It will automatically load this new DB when Complete...", false);
        if (result != ContentDialogResult.Primary)
        {
            return;
        }
        // AppDatabasePath
        string dbPath1 = Path.Combine(elvezo.Helper.Utils.GetAppDatabasePath(), Title + ".db");

        // Stops here so an existing database with the same name is never overwritten.
        if (File.Exists(dbPath1))
        {
            Utils.ShowMessage(LogEventType.Warning, "Duplicate Database:", $"{Title}.db already Exists", null, null);
            return;
        }
        // The progress dialog opens before creation starts and is hidden only on the main thread
        // when creation finishes or fails.
        MainWindowViewModel.Instance.ShowProgressDialog($"Creating DB '{Title}' From Collection", "Please Wait", "Processing...", true, null);

        // Create the Database
        DBUtils.CreateDatabase(dbPath1, false, () =>
        {
            // Completed // Go Get All the Data Items by Ids...
            if (File.Exists(dbPath1))
            {
                // Collecting keys and copying rows run on the task pool so the UI stays
                // responsive; UI calls are scheduled back to the main thread.
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                {
                    HashSet<string> foldersAndFiles = GetFoldersAndFiles();
                    IDBProvider DBProvider = ((App)App.Current).GetDBProvider();
                    if (DBProvider == null)
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => (MainWindowViewModel.Instance as MainWindowViewModel)?.HideProgressDialog());
                        return;
                    }
                    try
                    {
                        // Any failure in the copy is swallowed: the dialog is hidden and no error
                        // message is shown.
                        DBProvider.CopyCollectionDataToNewDB(dbPath1, foldersAndFiles);
                    }
                    catch
                    {
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => (MainWindowViewModel.Instance as MainWindowViewModel)?.HideProgressDialog());
                        return;
                    }

                    // On success the dialog is hidden, a three-second info message is shown, and
                    // the new database is loaded. IsNewCreateDB is true only around the
                    // ProcessHotSwapDBBox call.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        var mw = (MainWindowViewModel.Instance as MainWindowViewModel);

                        mw.HideProgressDialog();

                        Utils.ShowInfoMessage(LogEventType.Information, "Created New Database Successfully.", "", 3000);

                        // Automatically changes to newly created db...
                        mw.IsNewCreateDB = true;
                        mw.ProcessHotSwapDBBox(dbPath1);
                        mw.IsNewCreateDB = false;
                    });
                });
            }
            else
            {
                // Creation reported completion but no file exists, so the dialog is simply closed.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () => (MainWindowViewModel.Instance as MainWindowViewModel)?.HideProgressDialog());
            }
        });
    }
    /// <summary>
    /// Totals the number each folder reports as removed, shows it, and saves even when the total is
    /// zero.
    /// </summary>
    private void OnRemoveOfflineMedia()
    {
        int count = 0;
        foreach (CollectionFolderItem folderItem in Children)
        {
            count += folderItem.RemoveOfflineMedia();
        }
        Utils.ShowInfoMessage(LogEventType.Information, $"Removed {count} file(s) from Collection:", "NOTE: cloud and http files need to be removed manually");
        Save();
    }
    /// <summary>
    /// Same removal as the command but silent, returning the total for the caller to report.
    /// </summary>
    public int RemoveOfflineMedia()
    {
        int count = 0;
        foreach (CollectionFolderItem folderItem in Children)
        {
            count += folderItem.RemoveOfflineMedia();
        }
        Save();
        return count;
    }
    /// <summary>
    /// The keys are joined with "::" into one "collection" extra-field search. An empty tree starts
    /// no search.
    /// </summary>
    private void OnShowContents()
    {
        var folderFiles = GetFoldersAndFiles();
        if (folderFiles.Count > 0)
        {
            ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Collection, new string[] { "collection", string.Join("::", folderFiles) }); 
        }
    }
    /// <summary>
    /// Merges the key sets from all top-level folders. The HashSet keeps one copy of each key, so
    /// folders returning {a,b} and {b,c} give {a,b,c}.
    /// </summary>
    public HashSet<string> GetFoldersAndFiles()
    {
        HashSet<string> foldersAndFiles = new HashSet<string>();

        foreach (var node in Children)
        {
            CollectionFolderItem folderItem = (CollectionFolderItem)node;
            var ret = folderItem.GetFoldersAndFiles();
            foreach (var foldAndFile in ret)
            {
                if (!foldersAndFiles.Contains(foldAndFile))
                {
                    foldersAndFiles.Add(foldAndFile);
                }
            }
        }
        return foldersAndFiles;
    }
    /// <summary>
    /// Lets the user pick one folder and choose whether audio files are imported or only the folder
    /// skeleton. The whole structure is then appended as one new child, expanded and saved.
    /// </summary>
    private async void OnImportFolderStructure()
    {
        var topLevel = TopLevel.GetTopLevel(MainWindow.Instance);

        // Start async operation to open the dialog.
        var pickerPaths = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions()
        {
            AllowMultiple = false,
            Title = "Select Folders To Import"
        });
        if (pickerPaths != null && pickerPaths.Count > 0)
        {
            var answer = await Utils.ShowQuestion("Import Folders With Audio Files also?", "Press 'NO' to Import the Blank Folder Structure only...", false);
            bool isWithAudio = answer == ContentDialogResult.Primary;

            string pickPath = "";
            // The folder path is taken from the picked URI's LocalPath, unless its host name type
            // is Basic, in which case the unescaped AbsolutePath is used instead.
            if (pickerPaths[0].Path.HostNameType != UriHostNameType.Basic)
            {
                pickPath = pickerPaths[0].Path.LocalPath;
            }
            else
            {
                pickPath = elvezo.Helper.Utils.UnescapeDataString(pickerPaths[0].Path.AbsolutePath);
            }

            // A null result means the picked folder itself could not be read; nothing is added and
            // no message is shown.
            IChildItemBase folders = GetFolders(pickPath, this, isWithAudio);
            if (folders != null)
            {
                this.Children.Add(folders);
                Expand();
                Save();
                Utils.ShowInfoMessage(LogEventType.Information, "Folder Structure Imported:", "Finished importing the folder with subfolders structure.");
            }
        }
    }
    /// <summary>
    /// Recursively builds one CollectionFolderItem per directory. Subfolders are added first and
    /// audio files after, when isWithAudio is set. Any exception while listing or building this
    /// folder returns null, so the caller skips the folder and keeps its siblings.
    /// </summary>
    private IChildItemBase GetFolders(string folder, IChildItemBase parent, bool isWithAudio)
    {
        try
        {
            // A file counts as audio when its lower-cased path ends with one of SoundExtensions.
            var soundsInFolder = Directory
                .EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                .Where(x => GeneralDataService.SoundExtensions.Any(x.ToLower().EndsWith))
                .ToList();

            var foldersInFolder = Directory
                .EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly)
                .ToList();

            string baseName = Path.GetFileName(folder);
            // Path.GetFileName returns an empty string for a drive root such as "C:\", so the full
            // path becomes the title.
            if (string.IsNullOrEmpty(baseName))
            {
                baseName = folder;
            }

            // IsEnabledText depends only on what is on disk, so a folder with sounds is still
            // marked this way when isWithAudio is false.
            CollectionFolderItem IChildItemBase = new CollectionFolderItem()
            {
                Id = Guid.NewGuid().ToString(),
                Title = baseName,
                IsEnabledText = soundsInFolder.Count > 0 || foldersInFolder.Count > 0,
                FontSize = this.FontSize,
                Owner = parent
            };
            foreach (var subfolder in foldersInFolder)
            {
                // Cache folders are skipped by substring match anywhere in the full path,
                // case-insensitive except for "__MACOSX".
                if (!subfolder.ToLower().Contains("_wfcache") &&
                    !subfolder.ToLower().Contains("_localwfcache") &&
                    !subfolder.ToLower().Contains("_bhcache") &&
                    !subfolder.Contains("__MACOSX") &&
                    !subfolder.ToLower().Contains("_bh3cache"))
                {
                    DirectoryInfo di = new DirectoryInfo(subfolder);
                    // Hidden and system directories are left out with their whole subtree.
                    bool isHidden = (di.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
                    bool isSystem = (di.Attributes & FileAttributes.System) == FileAttributes.System;
                    if (!isHidden && !isSystem)
                    {
                        var folderItem = GetFolders(subfolder, IChildItemBase, isWithAudio);
                        if (folderItem != null)
                        {
                            IChildItemBase.Children.Add(folderItem);
                        }
                    }
                }
            }
            // Only Create Files if we want to...
            if (isWithAudio)
            {
                // Add any sounds to the folder...
                foreach (string sound in soundsInFolder)
                {
                    // Each file is opened as a decode-only BASS stream just to read its length and
                    // format. The finally block frees the stream even when continue skips the
                    // file.
                    BASS_CHANNELINFO info = null;
                    int hStream = 0;
                    try
                    {
                        string extension = System.IO.Path.GetExtension(sound);

                        // Try Creating a Bass Stream...
                        hStream = Bass.BASS_StreamCreateFile(sound, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                        // A zero handle means BASS could not open the file, so it is not added.
                        if (hStream == 0)
                        {
                            continue;
                        }
                        // Duration in seconds is derived from the stream length in bytes.
                        double seconds = Bass.BASS_ChannelBytes2Seconds(hStream, Bass.BASS_ChannelGetLength(hStream, BASSMode.BASS_POS_BYTES));

                        // Get all Tag Information...
                        if (extension.ToLower().Contains("wma") ||
                            extension.ToLower().Contains("mp4") ||
                            extension.ToLower().Contains("flac"))
                        {
                            var tagInfo = BassTags.BASS_TAG_GetFromFile(sound);
                            if (tagInfo != null)
                            {
                                info = tagInfo.channelinfo;
                            }
                        }
                        else
                        {
                            info = new BASS_CHANNELINFO();
                            if (!Bass.BASS_ChannelGetInfo(hStream, info))
                            {
                                continue;
                            }
                        }

                        // Imported files start with IsShowHide true, which saves as not exported,
                        // and with IsSplit set to -1.
                        CollectionFileItem item = new CollectionFileItem()
                        {
                            Id = Guid.NewGuid().ToString(),
                            Title = Path.GetFileName(sound),
                            FullPath = sound,

                            Length = seconds,
                            Channels = info.chans,
                            Sample = info.freq,
                            Bit = info.origres,
                            Desc = Path.GetFileNameWithoutExtension(sound),
                            Cat = "",
                            SubCat = "",
                            Comments = "",
                            IsSplit = -1,
                            IsCloudPacks = 0,
                            IsStrata = 0,

                            IsShowHide = true,
                            FontSize = this.FontSize,
                            Owner = IChildItemBase,
                            IsStayingOnSelect = false
                        };
                        IChildItemBase.Children.Add(item);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    finally
                    {
                        if (hStream != 0)
                        {
                            Bass.BASS_StreamFree(hStream);
                        }
                    }
                }
            }
            return IChildItemBase;


        }
        catch
        {
            // Do Nothing...
        }
        return null;
    }
    /// <summary>
    /// Mirrors the tree into destPath, creating a subdirectory per folder title. A folder's
    /// IsShowHide is cleared before its contents are tried. A file is copied only when its source
    /// exists and no file of that name is already at the destination, and its flag is cleared only
    /// after a successful copy. A failed directory creation is ignored, so the copies into it then
    /// fail silently too.
    /// </summary>
    private void BuildFoldersAndExport(string destPath, IChildItemBase parent)
    {
        try
        {
            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }
        }
        catch
        {
            // Do Nothing...
        }
        foreach (var node in parent.Children)
        {
            CollectionFolderItem? folderItem = node as CollectionFolderItem;
            if (folderItem != null)
            {
                string subDestPath = Path.Combine(destPath, folderItem.Title);
                folderItem.IsShowHide = false;
                BuildFoldersAndExport(subDestPath, folderItem);
            }
            else
            {
                CollectionFileItem? fileItem = node as CollectionFileItem;
                if (fileItem != null)
                {
                    string fileDestPath = Path.Combine(destPath, fileItem.Title);
                    if (File.Exists(fileItem.FullPath) && !File.Exists(fileDestPath))
                    {
                        try
                        {
                            File.Copy(fileItem.FullPath, fileDestPath);
                            fileItem.IsShowHide = false;
                        }
                        catch
                        {
                            // Do Nothing...
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Exports into TransferPath\Title, optionally deleting an existing folder of that name first.
    /// It then reports success, opens the folder, and saves the updated flags to the collections
    /// folder.
    /// </summary>
    private async void OnExportCollection()
    {
        var transferPath = elvezoOptions.Instance.InfoStripOption.TransferPath;
        string destPath = Path.Combine(transferPath, this.Title);

        var answer = await Utils.ShowQuestion($"Export Collection '{Title}' to Transfer Path?", $"Files marked as 'Untransfered' will go to the below folder." + Environment.NewLine + $"Destination: {Environment.NewLine}{destPath}", false);
        if (answer != ContentDialogResult.Primary)
        {
            return;
        }
        if (Directory.Exists(destPath))
        {
            var answer1 = await Utils.ShowQuestion($"This Export Folder already Exists!", $"Do you want to clean it's contents first?{Environment.NewLine}Pressing 'No' will just add to the directory.", false);
            if (answer1 == ContentDialogResult.Primary)
            {
                try
                {
                    Directory.Delete(destPath, true);
                }
                catch
                {
                    // Do Nothing...
                }
            }
        }
        ExportCollection(destPath, this);
        Utils.ShowInfoMessage(LogEventType.Information, "Completed '" + Title + "' Collection Exported Successfully:", destPath);
        elvezo.Helper.Utils.OpenUrl(destPath);
        Save();
    }
    /// <summary>
    /// Besides copying files, writes a .col copy of the collection into the destination folder
    /// itself.
    /// </summary>
    public void ExportCollection(string destPath, IChildItemBase parent)
    {
        BuildFoldersAndExport(destPath, parent);
        Save(destPath);
    }
    public void ClearGreenLines()
    {
        ClearGreenLines(this);
    }
    /// <summary>
    /// Recursively turns off the highlight borders: folders have three border flags, files only top
    /// and bottom.
    /// </summary>
    public void ClearGreenLines(IChildItemBase parent)
    {
        foreach (var node in parent.Children)
        {
            CollectionFolderItem? folderItem = node as CollectionFolderItem;
            if (folderItem != null)
            {
                folderItem.IsVisibleBottomBorder = false;
                folderItem.IsVisibleTopBorder = false;
                folderItem.IsVisibleMainBorder = false;
                ClearGreenLines(folderItem);
            }
            else
            {
                CollectionFileItem fileItem = node as CollectionFileItem;
                if (fileItem != null)
                {
                    fileItem.IsVisibleBottomBorder = false;
                    fileItem.IsVisibleTopBorder = false;
                }
            }
        }
    }
    /// <summary>
    /// Sorts only the top-level folders, using the default culture-aware string comparison. The
    /// two-digit numbering keeps "Folder 02" before "Folder 10". The new order is not saved here.
    /// </summary>
    public void OnSortFolder()
    {
        var sorted = Children.OrderBy(x => x.Title).ToList();
        Children = new System.Collections.ObjectModel.ObservableCollection<IChildItemBase>(sorted);

        // Collapse the Items so they can repaint in proper order...
        Collapse();
        Expand();
    }
    /// <summary>
    /// After confirmation, detaches this node from its owner when the owner is a CollectionModel,
    /// then removes the .col file named by the current title.
    /// </summary>
    private async void OnRemoveRoot()
    {
        var answer = await Utils.ShowQuestion($"Are you sure you want to Remove the '{Title}' Collection?", "This action can NOT be undone.");
        if (answer == ContentDialogResult.Primary)
        {
            // Grab the parent... remove this child...
            CollectionModel parent = Owner as CollectionModel;
            if (parent != null)
            {
                parent.Children.Remove(this);
            }
            CollectionService.Instance.Remove(GetCollectionPath());
        }
    }
    /// <summary>
    /// Pauses playback, then finds the first free "Folder NN" title and adds the folder on the
    /// main thread.
    /// </summary>
    private void OnAddFolder()
    {
        var mw = (MainWindowViewModel.Instance as MainWindowViewModel);
        mw.soundPlayer.Pause();
        Expand();

        // Hops through the task pool and back, so the folder is added later on the UI thread,
        // after the current work finishes.
        Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
        {
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // Counts up from 1 until IsExistsTitle no longer matches. With "Folder 01" and
                // "Folder 02" present, the result is "Folder 03"; past 99 the number simply grows
                // to three digits.
                int i = 1;
                string newTitle = string.Format("Folder {0}", (i).ToString("D2"));
                while (IsExistsTitle(newTitle))
                {
                    i++;
                    newTitle = string.Format("Folder {0}", (i).ToString("D2"));
                }
                NewFolderName = newTitle;
                Children.Add(new CollectionFolderItem()
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = newTitle,
                    IsShowHide = true,

                    FontSize = FontSize,
                    Owner = this
                });
                Expand();
            });
        });
    }
    private string _prevTitle = "";
    /// <summary>
    /// Records the title so EndEdit can delete the file saved under it.
    /// </summary>
    public void BeginEdit()
    {
        _prevTitle = Title;
    }
    public void CancelEdit()
    {
        // Do Nothing...
    }
    /// <summary>
    /// Deletes the old .col even when the title did not change, because Save at the end writes it
    /// again.
    /// </summary>
    public void EndEdit()
    {
        // Clean up old .col file names...
        try
        {
            string oldTitlePath = Path.Combine(elvezo.Helper.Utils.GetCollectionsFolder(), _prevTitle + ".col");
            if (File.Exists(oldTitlePath))
            {
                File.Delete(oldTitlePath);
            }
        }
        catch
        {
            // Do Nothing...
        }

        // Make sure to clean up and use proper collection .col file names...
        var invalidChars = Path.GetInvalidFileNameChars();
        // This branch runs whenever the platform reports invalid file-name characters. Each one is
        // replaced by '_', so "Kick/Snare" becomes "Kick_Snare".
        if (invalidChars.Any())
        {

            string newTitle = Title;
            foreach (char c in invalidChars)
            {
                newTitle = newTitle.Replace(c, '_');
            }
            Title = newTitle;
        }
        // A freshly created collection gets one empty starter folder on its first edit.
        if (IsNewCreated)
        {
            Children.Add(
                new  elvezo.Models.NodeTree.CollectionFolderItem()
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = "Folder 01",
                    IsShowHide = true,
                    IsEnabledText = false,

                    FontSize = FontSize,
                    Owner = this
                }
            );
            IsNewCreated = false;
            Expand();
        }

        // Saves under the cleaned title, so the file name and GetCollectionPath agree.
        Save();
    }
    /// <summary>
    /// Built from the current Title, the same way Save builds its path.
    /// </summary>
    public string GetCollectionPath()
    {
        return Path.Combine(elvezo.Helper.Utils.GetCollectionsFolder(), $"{Title}.col");
    }
    public void Save()
    {
        RootCollection model = GetModel();
        CollectionService.Instance.Save(model, Path.Combine(elvezo.Helper.Utils.GetCollectionsFolder(), $"{Title}.col"));
    }
    /// <summary>
    /// Writes the same model under a different folder; used by export.
    /// </summary>
    public void Save(string destPath)
    {
        RootCollection model = GetModel();
        CollectionService.Instance.Save(model, Path.Combine(destPath, $"{Title}.col"));
    }
    /// <summary>
    /// Refreshes the title and expanded state, then rebuilds Folders from scratch on each call so
    /// removed nodes do not survive.
    /// </summary>
    private RootCollection GetModel()
    {
        if (this.Model == null)
        {
            this.Model = new RootCollection()
            {
                Title = this.Title,
                Folders = new List<elvezo.Services.FolderCollection>(),
            };
        }
        this.Model.IsExpanded = IsExpanded;
        this.Model.Title = this.Title;
        this.Model.Folders.Clear();
        foreach (CollectionFolderItem folderItem in Children)
        {
            var fileModel = GetChildren(folderItem);
            Model.Folders.Add(fileModel as FolderCollection);
        }
        return Model;
    }
    /// <summary>
    /// Converts one node and its subtree into model objects. It reuses the node's cached Model when
    /// present, refreshing its fields and clearing its child lists before refilling them from the
    /// current children. A new file model gets IsSplit -1, while an existing one keeps its stored
    /// value. A node that is neither folder nor file yields null, which the parent ignores.
    /// </summary>
    private Collection GetChildren(elvezo.Model.Interface.IChildItemBase fc)
    {
        Collection fCollection = null;
        // Store this level...
        CollectionFolderItem folderItem = fc as CollectionFolderItem;
        if (folderItem != null)
        {
            if (folderItem.Model == null)
            {
                fCollection = new FolderCollection() { Title = folderItem.Title, Folders = new List<FolderCollection>(), Sounds = new List<FileCollection>(), IsExpanded = folderItem.IsExpanded };
                folderItem.Model = fCollection as FolderCollection;
            }
            else
            {
                folderItem.Model.IsExpanded = folderItem.IsExpanded;
                folderItem.Model.Title = folderItem.Title;
                fCollection = folderItem.Model;
            }
            folderItem.Model.Folders.Clear();
            folderItem.Model.Sounds.Clear();
        }
        else
        {
            CollectionFileItem fileItem = fc as CollectionFileItem;
            if (fileItem != null)
            {
                if (fileItem.Model == null)
                {
                    fCollection = new FileCollection()
                    {
                        Title = fileItem.Title,
                        FullPath = fileItem.FullPath,
                        IsExported = !fileItem.IsShowHide,
                        Length = fileItem.Length,
                        Channels = fileItem.Channels,
                        Desc = fileItem.Desc,
                        Cat = fileItem.Cat,
                        SubCat = fileItem.SubCat,
                        Comments = fileItem.Comments,
                        Sample = fileItem.Sample,
                        Bit = fileItem.Bit,
                        Sync = fileItem.Sync,
                        IsCloudPacks = fileItem.IsCloudPacks,
                        IsStrata = fileItem.IsStrata,
                        IsSplit = -1,
                        SoundId = fileItem.SoundId,
                        PSELibId = fileItem.PSELibId,
                    };
                    fileItem.Model = fCollection as FileCollection;
                }
                else
                {
                    fileItem.Model.Title = fileItem.Title;
                    fileItem.Model.FullPath = fileItem.FullPath;
                    fileItem.Model.IsExported = !fileItem.IsShowHide;
                    fileItem.Model.Length = fileItem.Length;
                    fileItem.Model.Channels = fileItem.Channels;
                    fileItem.Model.Desc = fileItem.Desc;
                    fileItem.Model.Cat = fileItem.Cat;
                    fileItem.Model.SubCat = fileItem.SubCat;
                    fileItem.Model.Comments = fileItem.Comments;
                    fileItem.Model.Sample = fileItem.Sample;
                    fileItem.Model.Bit = fileItem.Bit;
                    fileItem.Model.Sync = fileItem.Sync;
                    fileItem.Model.IsCloudPacks = fileItem.IsCloudPacks;
                    fileItem.Model.IsStrata = fileItem.IsStrata;
                    fileItem.Model.SoundId = fileItem.SoundId;
                    fileItem.Model.PSELibId = fileItem.PSELibId;
                    fCollection = fileItem.Model;
                }
            }
        }
        // Get Children level...
        foreach (var fChild in fc.Children)
        {
            // Children are attached only when this node converted to a folder; a null or unknown
            // result matches neither branch and is dropped.
            var root = GetChildren(fChild);
            // Add to the new root collection
            FolderCollection folder = fCollection as FolderCollection;
            if (root is FolderCollection)
            {
                if (folder != null)
                {
                    folder.Folders.Add(root as FolderCollection);
                }
            }
            else if (root is FileCollection)
            {
                if (folder != null)
                {
                    folder.Sounds.Add(root as FileCollection);
                }
            }
        }
        return fCollection;
    }
}

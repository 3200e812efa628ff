/*
 * Holds one named collection of audio folders and files as a tree, and saves it as a ".col" file
 * named after Title. The constructor binds each command to a handler. Handlers change the Children
 * tree and then call Save. Save uses GetModel and GetChildren to rebuild the Services model,
 * reusing the Model object cached on each node and turning IsShowHide into IsExported =
 * !IsShowHide. Import reads a disk folder and probes each audio file with BASS; export copies
 * files out and clears IsShowHide. Creating a database does its work on the task pool and returns
 * to the main thread for every dialog.
 */
using FluentAvalonia.UI.Controls;
using Un4seen.Bass;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Windows.Input;
using Un4seen.Bass.AddOn.Tags;
using ReactiveUI;
using Avalonia.Platform.Storage;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.Model;
using System.Collections.ObjectModel;
using Avalonia;
using elvezo.ViewModels.Documents;
using System.Collections;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model.Interface;
using System.ComponentModel;
using Avalonia.Controls;
using elvezo.Views;
using elvezo.Model.Enum;

namespace elvezo.Models.NodeTree
{
    public class CollectionRoot : ParentItemBase, ICollectionItem, IEditableObject
    {
        #region Properties

        private string _RemoveCollectionTitle;
        public string RemoveCollectionTitle { get => _RemoveCollectionTitle; set => this.RaiseAndSetIfChanged(ref _RemoveCollectionTitle, value); }
        #endregion

        #region Constructor
        public CollectionRoot()
        {
            // No canExecute observable is passed, so each command can run whenever it is not
            // already executing.
            AddFolderCommand = ReactiveCommand.Create(OnAddFolder);
            RemoveRootCommand = ReactiveCommand.Create(OnRemoveRoot);
            SortFolderCommand = ReactiveCommand.Create(OnSortFolder);
            ExportCollectionCommand = ReactiveCommand.Create(OnExportCollection);
            ImportFolderStructureCommand = ReactiveCommand.Create(OnImportFolderStructure);
            ShowContentsCommand = ReactiveCommand.Create(OnShowContents);
            RemoveOfflineMediaCommand = ReactiveCommand.Create(OnRemoveOfflineMedia);
            CreateDBFromCollectionCommand = ReactiveCommand.Create(OnCreateDBFromCollection);
            MarkAsUnTransferedCommand = ReactiveCommand.Create(OnMarkAsUnTransfered);

            // The handler mirrors the expanded state into Model as soon as it changes, so Model
            // does not have to wait for the next Save.
            this.PropertyChanged += CollectionRoot_PropertyChanged;
        }

        private void CollectionRoot_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsExpanded is mirrored here; other fields reach Model only when GetModel runs
            // during Save. The inequality check skips writes that would change nothing.
            if (e.PropertyName == "IsExpanded")
            {
                if (Model != null && Model.IsExpanded != IsExpanded)
                    Model.IsExpanded = IsExpanded;
            }
        }
        #endregion
        /// <summary>
        /// Model starts null on a new root and is created by GetModel on the first Save. After
        /// that, the same object is reused, and its Folders list is cleared and refilled on every
        /// save.
        /// </summary>
        public Services.RootCollection? Model;
        /// <summary>
        /// EndEdit reads this flag: when it is true, the next EndEdit adds a default "Folder 01"
        /// and then clears the flag, so only one default folder is ever added.
        /// </summary>
        public bool IsNewCreated;

        /// <summary>
        /// The foreach casts each child, so every direct child of the root must be a
        /// CollectionFolderItem. Renaming happens in the folders; this method does not save.
        /// </summary>
        public void RenameFiles(Dictionary<string, string> oldNewFiles)//rename collection items based on oldNewFiles
        {
            foreach (CollectionFolderItem child in Children)
            {
                child.RenameFiles(oldNewFiles);
            }
        }

        public ICommand AddFolderCommand { get; }
        public ICommand RemoveRootCommand { get; }
        public ICommand SortFolderCommand { get; }
        public ICommand ExportCollectionCommand { get; }
        public ICommand ImportFolderStructureCommand { get; }
        public ICommand ShowContentsCommand { get; }
        public ICommand RemoveOfflineMediaCommand { get; }
        public ICommand CreateDBFromCollectionCommand { get;}
        public ICommand MarkAsUnTransferedCommand { get; }
        /// <summary>
        /// Holds the last title that OnAddFolder generated, for example "Folder 03".
        /// </summary>
        public string NewFolderName = "";

        /// <summary>
        /// Walks each folder depth-first with an explicit stack and sets IsShowHide back to true on
        /// every folder and file. Saving turns that into IsExported = false, so a later export copies
        /// those files again.
        /// </summary>
        public void OnMarkAsUnTransfered()
        {
            foreach (CollectionFolderItem child in this.Children)
            {
                // A new stack is used for each top-level folder. Traversal order does not matter
                // because every node gets the same flag.
                Stack<IChildItemBase> q = new Stack<IChildItemBase>();
                q.Push(child);

                while (q.Count > 0)
                {
                    var item = q.Pop();

                    CollectionFileItem? fileItem = item as CollectionFileItem;
                    if (fileItem != null)
                    {
                        fileItem.IsShowHide = true;
                    }
                    else if (item is CollectionFolderItem folder)
                    {
                        folder.IsShowHide = true;
                    }

                    // Children of every popped node are pushed, whether it is a file or a folder,
                    // so every descendant is reached.
                    foreach (var c in item.Children)
                        q.Push(c);
                }
            }

            // Save runs once, after the whole tree has been updated, and writes the new flags into
            // the model as IsExported = false.
            Save();
        }

        /// <summary>
        /// The steps run in order: a busy check, a confirmation, a duplicate-file check, the
        /// progress dialog, and then CreateDatabase with a callback that does the copy.
        /// </summary>
        private async void OnCreateDBFromCollection()
        {
            // Returns at once when IsDBProcessing(true) reports that database work is already
            // running.
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;

            var result1 = await Utils.ShowQuestion("Create DB Named '" + Title + "' from this Collection?", "It will automatically load this new DB when Complete...");
            if (result1 != ContentDialogResult.Primary)
                return;

            // The database file is named after the collection, for example Title "Drums" gives
            // "Drums.db" in the app database folder. An existing file stops the process with an
            // error instead of being overwritten.
            string dbPath = Path.Combine(elvezo.Helper.Utils.GetAppDatabasePath(), Title + ".db");
            if (File.Exists(dbPath))
            {
                Utils.ShowMessage(LogEventType.Error, "Duplicate Database:", Title + ".db already Exists");
                return;
            }

            // Each return path in the callback below schedules HideProgressDialog on the main
            // thread, so the dialog shown here is closed on those paths.
            MainWindowViewModel.Instance.ShowProgressDialog("Creating DB '" + Title + "' From Collection", "Please Wait", "Processing...", true);
            DBUtils.CreateDatabase(dbPath, false, () =>
            {
                // This runs as the creation callback. If no file was produced, it hides the
                // progress dialog and returns early.
                if (!File.Exists(dbPath))
                {
                    RxApp.MainThreadScheduler.Schedule(() => MainWindowViewModel.Instance.HideProgressDialog());
                    return;
                }

                // Collecting the paths and copying them runs on the task pool, and only the UI
                // calls are scheduled back onto the main thread.
                RxApp.TaskpoolScheduler.Schedule(() =>
                {

                    // These are the distinct path strings from every folder, which are handed
                    // as-is to CopyCollectionDataToNewDB.
                    var sounds = GetFoldersAndFiles();
                    var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
                    // If no provider is available it hides the progress dialog and returns.
                    if (dbProvider == null)
                    {
                        RxApp.MainThreadScheduler.Schedule(() => MainWindowViewModel.Instance.HideProgressDialog());
                        return;
                    }

                    dbProvider.CopyCollectionDataToNewDB(dbPath, sounds);

                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        MainWindowViewModel.Instance.HideProgressDialog();
                        Utils.ShowInfoMessage(LogEventType.Success, "Created New Database Successfully.", "", 3000);

                        // IsNewCreateDB is true only while ProcessHotSwapDBBox runs. All three
                        // calls run in sequence inside one main-thread action.
                        MainWindowViewModel.Instance.IsNewCreateDB = true;
                        MainWindowViewModel.Instance.ProcessHotSwapDBBox(dbPath);
                        MainWindowViewModel.Instance.IsNewCreateDB = false;
                    });
                });
            });
        }

        /// <summary>
        /// Adds up the removed counts from every top-level folder, shows one summary message, then
        /// saves the pruned tree.
        /// </summary>
        private void OnRemoveOfflineMedia()
        {
            int countRemoved = 0;
            foreach (CollectionFolderItem c in this.Children)
            {
                countRemoved += c.RemoveOfflineMedia();
            }
            Utils.ShowInfoMessage(LogEventType.Success, $"Removed {countRemoved} file(s) from Collection:", "NOTE: cloud and http files need to be removed manually");
            Save();
        }
        /// <summary>
        /// Does the same pruning and save as OnRemoveOfflineMedia but shows no message and returns
        /// the count to the caller.
        /// </summary>
        public int RemoveOfflineMedia()
        {
            int countRemoved = 0;
            foreach (CollectionFolderItem c in this.Children)
            {
                countRemoved += c.RemoveOfflineMedia();
            }
            Save();

            return countRemoved;
        }
        /// <summary>
        /// Joins all collected paths with "::" into a single argument that follows "collection".
        /// For example, {"a.wav", "b.wav"} becomes "a.wav::b.wav". When the collection holds no
        /// paths, no search runs.
        /// </summary>
        private void OnShowContents()
        {
            var folders = GetFoldersAndFiles();
            if (folders.Count > 0)
            {
                ResultsViewModel.Instance.DoSearchWithExtraField(PeekItemType.Collection, new string[] { "collection", string.Join("::", folders) });
            }
        }

        /// <summary>
        /// The HashSet merges paths that appear under more than one folder, so each string occurs
        /// once. The order of the result is not defined.
        /// </summary>
        public HashSet<string> GetFoldersAndFiles()
        {
            HashSet<string> sounds = new HashSet<string>();
            foreach (CollectionFolderItem c in this.Children)
            {
                var hs = c.GetFoldersAndFiles();
                foreach (var f in hs)
                {
                    if (!sounds.Contains(f))
                        sounds.Add(f);
                }
            }

            return sounds;
        }

        /// <summary>
        /// The user picks one folder and then chooses whether audio files are imported too; the
        /// whole imported tree is added as a single new top-level folder.
        /// </summary>
        private async void OnImportFolderStructure()//this works to import folder structures
        {
            var topLevel = MainWindow.Instance;
            var pickerPaths = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            { AllowMultiple = false, Title = "Select Folders To Import" });

            if (pickerPaths != null && pickerPaths.Count > 0)
            {
                var result = await Utils.ShowQuestion("Import Folders With Audio Files also?", "Press 'NO' to Import the Blank Folder Structure only...");

                bool isWithSubfoldersAndAudio = result == ContentDialogResult.Primary;

                string folder = "";
                // Picks LocalPath or the unescaped AbsolutePath of the picked folder's URI,
                // depending on its HostNameType.
                if (pickerPaths[0].Path.HostNameType != UriHostNameType.Basic)
                    folder = pickerPaths[0].Path.LocalPath;
                else
                    folder = elvezo.Helper.Utils.UnescapeDataString(pickerPaths[0].Path.AbsolutePath);

                // GetFolders returns null when listing the picked folder throws. In that case
                // nothing is added or saved and no message is shown.
                var parent = GetFolders(folder, this, isWithSubfoldersAndAudio);   // recursively get all sub-folders
                if (parent != null)
                {
                    Children.Add(parent);
                    Expand();
                    Save();

                    Utils.ShowInfoMessage(LogEventType.Success, "Folder Structure Imported:", "Finished importing the folder with subfolders structure.");
                }
            }
        }



        /// <summary>
        /// Builds one folder node for the given path and recurses into its subdirectories. A
        /// failure while listing one directory drops only that subtree, because the caller skips a
        /// null result.
        /// </summary>
        private IChildItemBase? GetFolders(string folder, IChildItemBase parent, bool isWithAudio)
        {
            try
            {
                // Only files that match SoundExtensions
                var soundFiles = Directory
                    .EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(x => GeneralDataService.SoundExtensions.Any(x.ToLower().EndsWith))
                    .ToList();

                // Directories list as-is
                var subFolders = Directory
                    .EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly)
                    .ToList();

                // For example, "/music/drums" gives "drums". For a root such as "C:\", GetFileName
                // returns an empty string, so the full path is used as the title.
                string folderName = Path.GetFileName(folder);  //  just last part
                if (string.IsNullOrEmpty(folderName))
                    folderName = folder; // fallback if user called it directly from *root* path

                // IsEnabledText depends on the directory's contents on disk, so it is true when
                // sound files exist even if isWithAudio is false.
                var f = new CollectionFolderItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = folderName,
                    IsEnabledText = soundFiles.Count > 0 || subFolders.Count > 0,
                    FontSize = this.FontSize,
                    Owner = parent
                };

                // -------------------------------
                // Recurse subdirectories
                // -------------------------------
                foreach (var dir in subFolders)
                {
                    // The match is a substring test on the full path: lower-cased for the cache
                    // names and case-sensitive for "__MACOSX". For example, "/x/old_bhcache2" is
                    // also skipped.
                    if (dir.ToLower().Contains("_wfcache") || dir.ToLower().Contains("_localwfcache") || dir.ToLower().Contains("_bhcache") || dir.Contains("__MACOSX") || dir.ToLower().Contains("_bh3cache"))
                        continue;

                    DirectoryInfo di = new DirectoryInfo(dir);
                    // Hidden and System are tested as separate attribute bits; a directory with
                    // either one set is left out.
                    bool isHidden = (di.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
                    bool isSystem = (di.Attributes & FileAttributes.System) == FileAttributes.System;

                    if (isHidden || isSystem)
                        continue;

                    // Recurse
                    var childfolder = GetFolders(dir, f, isWithAudio);
                    // A child that returned null because its listing failed is left out, and its
                    // siblings are still processed.
                    if (childfolder != null)
                        f.Children.Add(childfolder);
                }

                // -------------------------------
                // Load valid sound files
                // -------------------------------
                if (isWithAudio)
                {
                    // Each file has its own try/finally. A continue or a caught exception skips
                    // only that file, and the finally block still frees any stream that was
                    // opened.
                    foreach (string file_path in soundFiles)
                    {
                        BASS_CHANNELINFO? chInfo = null;
                        int stream = 0;

                        try
                        {
                            string ext = Path.GetExtension(file_path);

                            // Fast check with lightweight decode flag
                            stream = Bass.BASS_StreamCreateFile(file_path, 0, 0,
                                BASSFlag.BASS_STREAM_DECODE);

                            // A handle of 0 means BASS could not open the file, so there is no
                            // stream to free and the file is skipped.
                            if (stream == 0)
                                continue;

                            // The length in seconds comes from converting the stream's byte
                            // length. The stream is opened with the decode flag only, so this
                            // probe plays nothing.
                            double seconds = Bass.BASS_ChannelBytes2Seconds(
                                stream,
                                Bass.BASS_ChannelGetLength(stream, BASSMode.BASS_POS_BYTE)
                            );

                            // Get the BASS_CHANNELINFO
                            if (ext.ToLower().Contains("wma") ||
                                ext.ToLower().Contains("mp4") ||
                                ext.ToLower().Contains("flac"))
                            {
                                // For extensions containing "wma", "mp4" or "flac", the channel
                                // info comes from the tag reader. For all other files it is read
                                // from the open stream.
                                var wmaTags = BassTags.BASS_TAG_GetFromFile(file_path);
                                if (wmaTags != null)
                                    chInfo = wmaTags.channelinfo;
                            }
                            else
                            {
                                chInfo = new BASS_CHANNELINFO();
                                // When BASS cannot return channel info, the file is skipped; the
                                // finally block still frees its stream.
                                if (!Bass.BASS_ChannelGetInfo(stream, chInfo))
                                    continue;
                            }

                            // Title keeps the extension and Desc drops it. For example, "kick.wav"
                            // gives Title "kick.wav" and Desc "kick".
                            string fileName = Path.GetFileName(file_path);

                            string desc = Path.GetFileNameWithoutExtension(file_path);

                            // New files start with IsShowHide = true, which Save stores as
                            // IsExported = false, so imported files count as not yet transferred.
                            // IsSplit -1 matches the value GetChildren writes for new models.
                            var file_info = new CollectionFileItem
                            {
                                Id = Guid.NewGuid().ToString(),
                                Title = fileName,
                                FullPath = file_path,
                                Length = seconds,
                                Channels = chInfo.chans,
                                Sample = chInfo.freq,
                                Bit = chInfo.origres,
                                Desc = desc,
                                Cat = "",
                                SubCat = "",
                                Comments = "",
                                IsSplit = -1,
                                IsCloudPacks = 0,
                                IsStrata = 0,
                                IsShowHide = true,
                                FontSize = this.FontSize,
                                Owner = f,
                                IsStayingOnSelect = false
                            };

                            f.Children.Add(file_info);
                        }
                        catch (Exception)
                        {
                            // any file failing is just skipped
                            continue;
                        }
                        finally
                        {
                            // Always free the stream
                            if (stream != 0)
                                Bass.BASS_StreamFree(stream);
                        }
                    }

                }

                // The folder node is returned even when it has no children.
                return f;
            }
            catch
            {
            }

            return null;
        }




        /// <summary>
        /// Mirrors the tree on disk: each folder becomes a subdirectory named after its Title, and
        /// each file is copied under its Title. Any file whose source exists and whose destination
        /// is absent is copied, whatever its IsShowHide value.
        /// </summary>
        private void BuildFoldersAndExport(string destPath, IChildItemBase parent)
        {
            try
            {
                // A failure to create the directory is ignored; the copies into it then fail and
                // are ignored as well.
                if (!Directory.Exists(destPath)) //create the parent folder if it does not exist
                {
                    Directory.CreateDirectory(destPath);
                }
            }
            catch
            {
            }

            foreach (IChildItemBase child in parent.Children)
            {
                CollectionFolderItem? folder = child as CollectionFolderItem;
                if (folder != null)
                {
                    string newDestPath = Path.Combine(destPath, folder.Title);
                    // A folder is marked transferred before any of its contents are attempted,
                    // whether or not its files copy.
                    folder.IsShowHide = false;

                    BuildFoldersAndExport(newDestPath, folder); //recursive step into next folder
                }
                else
                {
                    CollectionFileItem? fileItem = child as CollectionFileItem;
                    if (fileItem != null)
                    {
                        string newDest = Path.Combine(destPath, fileItem.Title);
                        // For example, when "kick.wav" already exists at the destination or its
                        // source is missing, no copy is made and its IsShowHide keeps its current
                        // value.
                        if (File.Exists(fileItem.FullPath) && !File.Exists(newDest))
                        {
                            try
                            {
                                File.Copy(fileItem.FullPath, newDest);
                                fileItem.IsShowHide = false;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        private async void OnExportCollection()
        {
            // The destination is TransferPath combined with Title, for example TransferPath "/out"
            // and Title "Drums" give "/out/Drums".
            string? droppedFolder = elvezoOptions.Instance.InfoStripOption.TransferPath;
            string destPath = Path.Combine(droppedFolder, Title);

            var result1 = await Utils.ShowQuestion("Export Collection '" + Title + "' to Transfer Path?", "Files marked as 'Untransfered' will go to the below folder." + Environment.NewLine + "Destination: " + Environment.NewLine + destPath);
            if (result1 != ContentDialogResult.Primary) return;

            if (Directory.Exists(destPath))
            {
                var result = await Utils.ShowQuestion("This Export Folder already Exists!", "Do you want to clean it's contents first?" + Environment.NewLine + "Pressing 'No' will just add to the directory.");

                // A Primary answer tries to remove the folder. Any exception is ignored, and the
                // export then writes into whatever is still there.
                if (result == ContentDialogResult.Primary)
                {
                    try
                    {
                        Directory.Delete(destPath);    // block with contents inside
                    }
                    catch { }
                }
            }

            // ExportCollection also writes a .col copy into destPath. The Save after the UI steps
            // stores the cleared flags in the collections folder as well.
            ExportCollection(destPath, this);
            Utils.ShowInfoMessage(LogEventType.Success, "Completed '" + Title + "' Collection Exported Successfully:", destPath);
            elvezo.Helper.Utils.OpenUrl(destPath);

            Save();
        }

        /// <summary>
        /// GetModel runs after the copy, so the .col written to destPath/Title.col already has
        /// IsExported set for the files that were just copied.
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
        /// Recurses through folders only. Folders lose their top, bottom and main border flags;
        /// files lose their top and bottom flags.
        /// </summary>
        public void ClearGreenLines(IChildItemBase parent)
        {
            foreach (IChildItemBase child in parent.Children)
            {
                CollectionFolderItem? folder = child as CollectionFolderItem;
                if (folder != null)
                {
                    folder.IsVisibleBottomBorder = false;
                    folder.IsVisibleTopBorder = false;
                    folder.IsVisibleMainBorder = false;
                    ClearGreenLines(folder);
                }
                else
                {
                    CollectionFileItem? fileItem = child as CollectionFileItem;
                    if (fileItem != null)
                    {
                        fileItem.IsVisibleBottomBorder = false;
                        fileItem.IsVisibleTopBorder = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only the top-level children are reordered, using the default string comparer on Title.
        /// Children is replaced rather than sorted in place, then the root is collapsed and
        /// expanded again. Nothing is saved here.
        /// </summary>
        public void OnSortFolder()
        {
            var sortedList = this.Children.OrderBy(x => x.Title).ToList();
            this.Children = new ObservableCollection<IChildItemBase>(sortedList);
            this.Collapse();
            this.Expand();
        }

        /// <summary>
        /// The node is removed from its owner only when the owner is a CollectionModel. The file is
        /// removed by path, which is built from the current Title.
        /// </summary>
        private async void OnRemoveRoot()
        {
            var result = await Utils.ShowQuestion("Are you sure you want to Remove the '" + Title + "' Collection?", "This action can NOT be undone.");

            if (result == ContentDialogResult.Primary)
            {
                var parent = Owner as CollectionModel;
                if (parent != null)
                {
                    parent.Children.Remove(this);
                }

                CollectionService.Instance.Remove(this.GetCollectionPath());
            }
        }

        /// <summary>
        /// The name search and the item creation both run on the main thread, so Children is
        /// never read from the background.
        /// </summary>
        private void OnAddFolder()
        {
            // Playback is paused before the tree changes.
            MainWindowViewModel.Instance.soundPlayer.Pause();
            this.Expand();

            RxApp.TaskpoolScheduler.Schedule(() =>
            {
                RxApp.MainThreadScheduler.Schedule(() =>
                {
                    // Tries "Folder 01", "Folder 02" and so on until IsExistsTitle returns false.
                    // For example, with 01 and 02 taken the result is "Folder 03". D2 pads to two
                    // digits, so 100 gives "Folder 100".
                    int ix = 1;
                    string newTitle = string.Format("Folder {0}", ix.ToString("D2"));

                    while(IsExistsTitle(newTitle))
                    {
                        ix++;
                        newTitle = string.Format("Folder {0}", ix.ToString("D2"));
                    }

                    NewFolderName = newTitle;
                    var c = new CollectionFolderItem
                    {
                        Id = Guid.NewGuid().ToString(),
                        Title = newTitle,
                        IsShowHide = true, FontSize = this.FontSize,
                        Owner = this
                    };

                    // The new folder is added to the tree but not saved here.
                    Children.Add(c);
                    Expand();

                });
            });
        }

        #region IEditableObject

        /// <summary>
        /// BeginEdit captures the title so that EndEdit can delete the .col file saved under the
        /// old name.
        /// </summary>
        private string _prevTitle = "";
        public void BeginEdit()
        {
            _prevTitle = this.Title;
        }

        /// <summary>
        /// Cancelling restores nothing: Title keeps whatever was typed and _prevTitle is left as it
        /// was.
        /// </summary>
        public void CancelEdit() { }

        public void EndEdit()//only for collection root
        {
            //try to remove previous file
            try
            {
                // The old file is deleted before the title is cleaned up and saved. When the title
                // did not change, the same file is deleted here and then written again by Save.
                string oldPath = Path.Combine(elvezo.Helper.Utils.GetCollectionsFolder(), _prevTitle + ".col");
                if (File.Exists(oldPath))
                    File.Delete(oldPath);
            }
            catch { }


            // Characters that are not allowed in file names are replaced with '_', because Title
            // becomes the .col file name. For example, "A/B" becomes "A_B". A new root also gets
            // one default folder.
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Path.GetInvalidFileNameChars depends on the platform; on Unix it contains only '\0'
            // and '/'.
            if (invalidChars.Length > 0)
            {
                string newTitle = Title;
                foreach (char invalidChar in invalidChars)
                {
                    newTitle = newTitle.Replace(invalidChar, '_');
                }

                Title = newTitle;
            }

            if (this.IsNewCreated)
            {
                this.Children.Add(new CollectionFolderItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = "Folder 01",
                    IsShowHide = true,
                    IsEnabledText = false,
                    FontSize = this.FontSize,
                    Owner = this
                });


                this.IsNewCreated = false;
                this.Expand();
            }

            Save();
        }
        #endregion

        /// <summary>
        /// Uses the same folder and Title + ".col" formula as Save, based on the Title at the
        /// moment of the call.
        /// </summary>
        public string GetCollectionPath()
        {
            var filePath = Path.Combine(elvezo.Helper.Utils.GetCollectionsFolder(), Title + ".col");
            return filePath;
        }

        /// <summary>
        /// The model is rebuilt from the current tree on every save, so any change in Children is
        /// written out.
        /// </summary>
        public void Save()
        {
            var col = GetModel();

            CollectionService.Instance.Save(col, Path.Combine(elvezo.Helper.Utils.GetCollectionsFolder(), Title + ".col"));
        }

        public void Save(string destPath)
        {
            var col = GetModel();
            CollectionService.Instance.Save(col, Path.Combine(destPath, Title + ".col"));
        }

        /// <summary>
        /// The model is created on first use. After that, its Title and IsExpanded are refreshed
        /// and Folders is rebuilt from Children. Clearing Folders first keeps repeated saves from
        /// appending duplicates.
        /// </summary>
        private RootCollection GetModel()
        {
            if (Model == null)
            {
                this.Model = new RootCollection
                {
                    Title = Title,
                    Folders = new List<FolderCollection>()
                };
            }

            this.Model.IsExpanded = this.IsExpanded;
            this.Model.Title = this.Title;
            this.Model.Folders.Clear();

            foreach (CollectionFolderItem collection in Children)
            {
                var z = GetChildren(collection);
                // Every direct child is a CollectionFolderItem, so GetChildren returns a
                // FolderCollection here.
                this.Model.Folders.Add(z as FolderCollection);
            }

            return this.Model;
        }

        /// <summary>
        /// Maps one node to its Services object, reusing the Model cached on the node and updating
        /// it in place, then recurses into children. A node that is neither a folder nor a file
        /// maps to null.
        /// </summary>
        private Services.Collection GetChildren(IChildItemBase fc)
        {
            Services.Collection? r = null;

            CollectionFolderItem? folder = fc as CollectionFolderItem;
            if (folder != null)
            {

                if (folder.Model == null)
                {
                    r = new FolderCollection
                    {
                        Title = folder.Title,
                        Folders = new List<FolderCollection>(),
                        Sounds = new List<FileCollection>(),
                        IsExpanded = folder.IsExpanded
                    };
                    folder.Model = r as FolderCollection;
                }
                else
                {
                    folder.Model.IsExpanded = folder.IsExpanded;
                    folder.Model.Title = folder.Title;
                    r = folder.Model;
                }

                // The cached folder's lists are emptied so that the loop below refills them from
                // the current Children only.
                folder.Model.Folders.Clear();
                folder.Model.Sounds.Clear();
            }
            else
            {
                CollectionFileItem? fileItem = fc as CollectionFileItem;
                if (fileItem != null)
                {

                    if (fileItem.Model == null)
                    {
                        // On a new model, IsSplit is set to -1. The update branch below never
                        // touches IsSplit, so an existing model keeps its value.
                        r = new FileCollection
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
                            PSELibId = fileItem.PSELibId
                        };

                        fileItem.Model = r as FileCollection;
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
                        r = fileItem.Model;
                    }
                }
            }

            // Results are attached only when r is a FolderCollection. Any children mapped under a
            // file node are built but not kept.
            foreach (IChildItemBase child in fc.Children)
            {
                var z = GetChildren(child);
                FolderCollection? fcp = r as FolderCollection;

                if (z is FolderCollection)
                {
                    if (fcp != null)
                        fcp.Folders.Add(z as FolderCollection);
                }
                else if (z is FileCollection)
                {
                    if (fcp != null)
                        fcp.Sounds.Add(z as FileCollection);
                }
            }

            return r;
        }
    }
}

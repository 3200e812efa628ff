/*
 * Backs the CloudPack manager options page. Toggle properties write into the shared CPM option
 * fields, the server index is mapped to a server name and saved, and local-path changes are
 * mirrored into the waveform options. Commands pick and move the local folder, clear it, and
 * refresh the icon, image and database caches. The long-running steps pass work back and forth
 * between the RxApp task-pool and main-thread schedulers. The constructor sets the static
 * Instance, fills in a default path and server, and then selects the server index, which saves the
 * options.
 */
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows.Input;
using elvezo.CPM;
using elvezo.Helper;
using elvezo.Model;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Views;
using elvezo.Views.Dialogs;

namespace elvezo.ViewModels.Options
{
    /// <summary>
    /// Properties read and write the shared elvezoOptions CPM fields directly, so the UI and the
    /// options stay the same object.
    /// </summary>
    public class CPMOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Assigned in the constructor, so it points at the most recently built instance.
        /// </summary>
        public static CPMOptionViewModel Instance = null;

        /// <summary>
        /// Captured once per view model. IsExcludeSearch instead goes through
        /// elvezoOptions.Instance on every access.
        /// </summary>
        CPMOption _CPMOption = elvezoOptions.Instance.CPMOption;
        /// <summary>
        /// Used by the CloudPackPath setter when no WaveformOptionViewModel exists yet.
        /// </summary>
        WaveformOption _WaveformOption = elvezoOptions.Instance.WaveformOption;

        public ICommand OpenFolderCommand { get; }
        public ICommand DeleteCPMPath { get; }
        public ICommand RefreshImagesCommand { get; }
        public ICommand RefreshCPMDBCommand { get; }
        /// <summary>
        /// Takes the folder path as its command parameter and opens it through Utils.OpenUrl.
        /// </summary>
        public ReactiveCommand<string, Unit> OpenFolderLocation { get; }

        public bool IsAutoAddCP
        {
            get => _CPMOption.IsAutoAddCP;
            set => this.RaiseAndSetIfChanged(ref _CPMOption.IsAutoAddCP, value);
        }
        public bool IsExcludeSearch
        {
            get => elvezoOptions.Instance.CPMOption.IsExcludeSearch;
            set
            {
                // The message below reaches every listening instance, including this one, and each
                // responds by raising IsExcludeSearch. This keeps other bound views in step.
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.CPMOption.IsExcludeSearch, value);
                MessageBus.Current.SendMessage(new CPMOptionChangedMessage());
            }
        }
        public bool IsAutoPaging
        {
            get => _CPMOption.IsAutoPaging;
            set => this.RaiseAndSetIfChanged(ref _CPMOption.IsAutoPaging, value);
        }
        public bool IsHQStoreDownloads
        {
            get => _CPMOption.IsHQStoreDownloads;
            set => this.RaiseAndSetIfChanged(ref _CPMOption.IsHQStoreDownloads, value);
        }
        public bool IsForceFlac
        {
            get => _CPMOption.IsForceFlac;
            set
            {
                this.RaiseAndSetIfChanged(ref _CPMOption.IsForceFlac, value);

                // Point each result at its FLAC url if the option is checked, else at its OGG url.
                foreach (var sound in ResultsViewModel.Instance.SoundTable)
                {
                    // Results of other types are skipped. For PSE results, a null or empty FLAC or
                    // OGG url falls back to previewUrl. For example, with the option checked and
                    // flacUrl "", both folder and path become previewUrl.
                    if (sound is not PSESoundViewModel pse_sound) continue;
                    if (!value)
                    {
                        pse_sound.folder = (pse_sound.oggUrl != null && pse_sound.oggUrl.Length > 0) ? pse_sound.oggUrl : pse_sound.previewUrl;
                        pse_sound.path = (pse_sound.oggUrl != null && pse_sound.oggUrl.Length > 0) ? pse_sound.oggUrl : pse_sound.previewUrl;
                    }
                    else
                    {
                        pse_sound.folder = (pse_sound.flacUrl != null && pse_sound.flacUrl.Length > 0) ? pse_sound.flacUrl : pse_sound.previewUrl;
                        pse_sound.path = (pse_sound.flacUrl != null && pse_sound.flacUrl.Length > 0) ? pse_sound.flacUrl : pse_sound.previewUrl;
                    }
                }
            }
        }

        /// <summary>
        /// A new list is built on each access, in the same order as Utils.CloudPackServers, so
        /// ServerIdx indexes both alike.
        /// </summary>
        public List<string> ServerList => Utils.CloudPackServers.ToList();

        int _ServerIdx;
        public int ServerIdx
        {
            get => _ServerIdx;
            set
            {
                // The lines below run even when the index is unchanged, so every set saves the
                // options. An index outside Utils.CloudPackServers throws.
                this.RaiseAndSetIfChanged(ref _ServerIdx, value);
                elvezoOptions.Instance.CPMOption.CloudPackServer = Utils.CloudPackServers[value];
                elvezoOptions.Instance.SaveCPMOption();
            }
        }

        public string CloudPackPath
        {
            get => _CPMOption.CloudPackPath; 
            set
            {
                this.RaiseAndSetIfChanged(ref _CPMOption.CloudPackPath, value);
                // The option keeps "", and only the mirrored waveform value gets the "(not set)"
                // text. This is because value is replaced after the option has been written.
                if (value == "") value = "(not set)";
                // Before the waveform view model exists, the captured option field is written
                // directly. Afterwards the value goes through that view model's property, so its
                // UI is notified.
                if (WaveformOptionViewModel.Instance == null) {
                    _WaveformOption.CPMPath = value;
                    return;
                }
                WaveformOptionViewModel.Instance.CPMPath = value;
            }
        }

        public CPMOptionViewModel()
        {
            Instance = this;
            OpenFolderCommand = ReactiveCommand.Create(OnOpenFolderCommand);
            OpenFolderLocation = ReactiveCommand.Create<string>(OnOpenFolderLocation);
            DeleteCPMPath = ReactiveCommand.Create(OnDeleteCPMPath);
            RefreshCPMDBCommand = ReactiveCommand.Create(OnRefreshCPMDB);
            RefreshImagesCommand = ReactiveCommand.Create(OnRefreshImages);

            // An empty path, or the "Local Path" text, is replaced by the app's default CPM
            // folder. It is written to the field, which skips the setter, so the waveform path is
            // not mirrored here.
            if (_CPMOption.CloudPackPath == "" || _CPMOption.CloudPackPath.Equals("Local Path"))
            {
                _CPMOption.CloudPackPath = Utils.GetAppCPMLocalPath();
            }

            MessageBus.Current.Listen<CPMOptionChangedMessage>().Subscribe((m) =>
            {
                this.RaisePropertyChanged("IsExcludeSearch");
            });

            // An empty server name falls back to the old-list entry chosen by the login server
            // index.
            if (elvezoOptions.Instance.CPMOption.CloudPackServer == "")
            {
                elvezoOptions.Instance.CPMOption.CloudPackServer = Utils.ServerNameOldList[elvezoOptions.Instance.MainOption.LogInServerIndex];
            }

            // An unknown stored name maps to index 0. Setting ServerIdx then overwrites
            // CloudPackServer with the first listed server and saves it. This happens even when
            // _ServerIdx already holds 0.
            var idx = ServerList.IndexOf(elvezoOptions.Instance.CPMOption.CloudPackServer);
            if (idx >= 0)
            {
                ServerIdx = idx;
            }
            else
            {
                ServerIdx = 0;
            }
        }

        private async void OnRefreshImages()
        {
            // Holding Ctrl on other platforms, or LWin on macOS, as the last special key opens the
            // CPM folder instead of refreshing.
            if ((Utils.LastSpecialKeyDown == Key.LeftCtrl && !Utils.IsMacOS()) || 
                (Utils.LastSpecialKeyDown == Key.LWin && Utils.IsMacOS()))
            {
                Utils.OpenUrl(Utils.GetAppCPMPath()); return;
            }
            var result = await Utils.ShowQuestion("Refresh CPM Images and Icons:", $"Download and Refresh all CloudPack Images and Icons now?   \r\n\r\nNOTE: This will be done in the background and you can continue to work while all images are being refreshed.");
            if (result != ContentDialogResult.Primary) return;
            try
            {
                // Delete All Files first -
                var files = System.IO.Directory.GetFiles(Utils.GetAppCPMIconsPath(), "*.*", System.IO.SearchOption.AllDirectories);
                // Per-file failures are ignored, so a locked file does not stop the clearing.
                foreach (string file in files)
                {
                    try { System.IO.File.Delete(file); }
                    catch { }
                }

                files = System.IO.Directory.GetFiles(Utils.GetAppCPMImagesPath(), "*.*", System.IO.SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    try { System.IO.File.Delete(file); }
                    catch { }
                }

                // The downloads run on the task pool, in this order: shared images, then free pack
                // icons, then purchased pack images. The surrounding try only covers the deletes
                // and the scheduling, not the work done inside this action.
                RxApp.TaskpoolScheduler.Schedule(() =>
                {
                    string serverName = LicenseWindowViewModel.Instance.GetServerName();

                    // Download All CloudPacks Images -
                    CPManager.DownloadImages(serverName, null);
                    foreach (var cp in NodeTreeViewModel.Instance.FreeCPs)
                    {
                        CPManager.DownloadFreeCPIcon(serverName, cp.sku, null);
                    }
                    foreach (var pcp in NodeTreeViewModel.Instance.PurchasedCPs.cloudpacks)
                    {
                        CPManager.DownloadPurchasedCPImage(serverName, pcp.SKU, null);
                    }
                    // Schedule the UI Thread to Notify the Download was done -
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        NodeTreeViewModel.Instance.RefreshCPItems();
                        Utils.ShowInfoMessage(LogEventType.Operation, "CloudPack Images/Icons Refresh Completed:", $"All cloud images and icons have been fully refreshed.  Restart elvezo now to see the updated images.", 0, false, true);
                    });                    
                });
            }
            catch (Exception)
            {
            }
        }

        private async void OnRefreshCPMDB()
        {
            // The same modifier check as the image refresh, but here it opens the user's database
            // folder for the current login.
            if ((Utils.LastSpecialKeyDown == Key.LeftCtrl && !Utils.IsMacOS()) ||
                (Utils.LastSpecialKeyDown == Key.LWin && Utils.IsMacOS()))
            {
                Utils.OpenUrl(Utils.GetAppCPMUserDBPath(LicenseWindowViewModel.Instance.LoginId)); return;
            }

            // Stops here when the main window reports database processing.
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;

            var result = await Utils.ShowQuestion("Clear CloudPack Databases:", $"Clear All the CloudPack Databases? This will Deactivate all the CloudPacks, then simply Reactivate each CloudPack to download the latest version of it's Database.");
            if (result != ContentDialogResult.Primary) return;

            var dbPath = Utils.GetAppCPMUserDBPath(LicenseWindowViewModel.Instance.LoginId);
            try
            {
                MainWindowViewModel.Instance.ShowWaitDialog("Refreshing All CloudPack Databases:", "Please Wait...");
                // Deactivation runs first. Its callback moves to the main thread to delete the
                // database files, and then starts two independent task-pool jobs that are not
                // ordered against each other.
                NodeTreeViewModel.Instance.CloudPacks.DeactivateAllCloudPacks(() =>
                {
                    // First Delete everything in the files under the dbPath -
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        var files = System.IO.Directory.GetFiles(dbPath, "*.*", System.IO.SearchOption.AllDirectories);
                        foreach (string file in files)
                        {
                            try { System.IO.File.Delete(file); }
                            catch { }
                        }

                        // Replaces the text of the wait dialog that is already open. It is hidden
                        // only by the second job below.
                        MainWindowViewModel.Instance.ShowWaitDialog("Detecting and Cleaning Up Orphans", "Please Wait...");

                        RxApp.TaskpoolScheduler.Schedule(async () =>
                        {
                            // Give it One Second to Unload the Current DB File -
                            await Task.Delay(1000);

                            // Finally See if there are any files
                            files = System.IO.Directory.GetFiles(dbPath, "*.*", System.IO.SearchOption.AllDirectories);
                            // Any file still present produces a warning whose button opens dbPath,
                            // so the files can be removed by hand.
                            if (files.Length > 0)
                            {
                                RxApp.MainThreadScheduler.Schedule(() =>
                                {
                                    Utils.ShowInfoMessageWithAction(LogEventType.Warning, $"Not All Database Files Removed:", 
                                        "To remove them manually, click the button below and delete the remaining when elvezo is closed." + Environment.NewLine + dbPath, 
                                        "View Folder", false, 0, true, false, 
                                        () =>
                                        {
                                            Utils.OpenFolder(dbPath);
                                        });
                                });
                            }
                        });

                        RxApp.TaskpoolScheduler.Schedule(async () =>
                        {
                            // Orphan cleanup, then a 1.5-second pause, then back on the UI thread
                            // to close the wait dialog, report, and search again so results
                            // reflect the deactivated packs.
                            await ((App)Application.Current).GetDBProvider().CleanUpOrphansAsync();
                            await Task.Delay(1500);

                            RxApp.MainThreadScheduler.Schedule(() =>
                            {
                                MainWindowViewModel.Instance.HideWaitDialog();
                                Utils.ShowMessage(LogEventType.Operation, "All CloudPack Databases Cleared:", $"When you next Activate any pack, the most current Database will be downloaded.");
                                ResultsViewModel.Instance.DoSearch();
                            });
                        });
                    });
                });
            }
            catch { }
        }

        private async void OnOpenFolderCommand()
        {
            var storage = MainWindow.Instance.StorageProvider;
            var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions()
            {
                Title = "Select A Folder",
                AllowMultiple = false
            });
            // A cancelled picker returns null or an empty list, and nothing changes.
            if (folders == null || folders.Count == 0) return;

            string dirPath = Utils.UnescapeDataString(folders[0].Path.AbsolutePath);
            // A file URI without a host keeps the unescaped absolute path. Any other host type
            // takes Uri.LocalPath, which includes the host.
            if (folders[0].Path.HostNameType != UriHostNameType.Basic)
            {
                dirPath = folders[0].Path.LocalPath;
            }
            if (dirPath == null) return;
            // Trailing separators are trimmed before the prefix test. With current "C:\Packs\",
            // the trimmed value is "C:\Packs", and a picked "C:\Packs\Sub" counts as a subfolder.
            // In that case nothing is moved, but the path still changes.
            string currentPath = CloudPackPath.TrimEnd('/', '\\');
            if (currentPath != "" && dirPath != CloudPackPath && (dirPath.StartsWith(currentPath + "/") || dirPath.StartsWith(currentPath + "\\")))
            {
                // The Target Path can't be a sub folder of the Current Path
                await Utils.ShowDialog($"The CloudPack LocalPath was Changed:", $"But can't move the sub folders and files cuz Target Path is the sub folder of Current Path.", true, false);
                CloudPackPath = dirPath;
                return;
            }
            if (CloudPackPath != dirPath)
            {
                var result = await Utils.ShowQuestion($"The CloudPack LocalPath was Changed:", $"This will move the files to the new location.  Choose 'No' to cancel.") ;
                // If the user declines, or there is no current path to move from, the path still
                // changes and no files are moved.
                if (result == ContentDialogResult.Primary && CloudPackPath != "")
                {
                    try
                    {
                        CopyFilesRecursively(CloudPackPath, dirPath);
                    }
                    catch (Exception)
                    {
                        // CloudPackPath keeps the old value, so it no longer points at any files
                        // that were already moved.
                        await Utils.ShowDialog($"The CloudPack LocalPath was Not Changed:", $"Not all files could be moved to the new location.", true, false);
                        return;
                    }
                }
                CloudPackPath = dirPath;
            }
        }

        /// <summary>
        /// Moves rather than copies, overwriting same-named files at the target. Each subfolder is
        /// moved and then deleted, and the source root is left behind empty. Any exception stops
        /// the walk and is passed to the caller, leaving the files split between the two folders.
        /// </summary>
        private static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            try
            {
                // Create the target directory
                Directory.CreateDirectory(targetPath);

                // Move all the files
                foreach (string newPath in Directory.GetFiles(sourcePath))
                {
                    var fileName = Path.GetFileName(newPath);
                    var copyPath = Path.Combine(targetPath, fileName);
                    // The final true lets a same-named file at the target be overwritten.
                    File.Move(newPath, copyPath, true);
                }

                foreach (string newPath in Directory.GetDirectories(sourcePath))
                {
                    var folderName = Path.GetFileName(newPath);
                    var folderPath = Path.Combine(targetPath, folderName);
                    CopyFilesRecursively(newPath, folderPath);
                    // Runs only after the recursive call returns, so the subfolder is already
                    // emptied of files by then.
                    Directory.Delete(newPath, true);
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so the caller's catch decides what the user sees.
                throw;
            }
        }

        private void OnOpenFolderLocation(string folderPath)
        {
            Utils.OpenUrl(folderPath);
        }

        private async void OnDeleteCPMPath()
        {
            var result = await Utils.ShowQuestion("Clear the 'Local Path'", "Do you want to 'Clear' the set 'Local Path'? FYI: Removing this path will also delete the _wfCache folders for non-Localized.");
            if (result == ContentDialogResult.Primary)
            {
                // Only the _wfCache folders at any depth are deleted; other files and folders
                // remain. Folders that fail to delete are skipped.
                var folders = Directory.Exists(CloudPackPath) ? Directory.GetDirectories(CloudPackPath, "_wfCache", SearchOption.AllDirectories) : Array.Empty<string>();
                foreach (var folder in folders)
                {
                    try { Directory.Delete(folder, true); }
                    catch { }
                }
                // Going through the setter mirrors "(not set)" into the waveform path and notifies
                // the UI.
                CloudPackPath = "";
            }
        }
    }
}

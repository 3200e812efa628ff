/*
 * Binds the CloudPack manager settings page to the CPMOption and WaveformOption objects of
 * elvezoOptions.Instance, writing by ref straight into their fields. Several setters do more than
 * store a value. CloudPackPath is mirrored to the waveform settings, IsExcludeSearch broadcasts a
 * MessageBus message that every instance listens for, IsForceFlac rewrites the source URLs of the
 * PSE sounds in the results table, and ServerIdx stores the server name and saves. Commands ask
 * for confirmation first, then delete cached images, icons or user databases, move the local
 * folder, or clear the path. Long work hops between RxApp's task-pool scheduler and main-thread
 * scheduler, and dialogs are shown on the main thread.
 */
using elvezo.ViewModels.Tools;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;

using ReactiveUI;
using elvezo.Views;
using elvezo.Views.Options;
using elvezo.Model;
using elvezo.Helper;
using elvezo.ViewModels.Documents;
using elvezo.Models;
using elvezo.CPM;
using elvezo.Models.Options;

namespace elvezo.ViewModels.Options
{
    public class CPMOptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Assigned first in the constructor, before any commands or options are set up.
        /// </summary>
        public static CPMOptionViewModel Instance;
        /// <summary>
        /// Both option objects are captured once at construction, while IsExcludeSearch reads
        /// elvezoOptions.Instance.CPMOption on every access.
        /// </summary>
        CPMOption _CPMOption = elvezoOptions.Instance.CPMOption;
        WaveformOption _WaveformOption = elvezoOptions.Instance.WaveformOption;
        public string CloudPackPath
        {
            get => _CPMOption.CloudPackPath;
            set
            {
                this.RaiseAndSetIfChanged(ref _CPMOption.CloudPackPath, value);
                // The stored path stays empty; only the copy sent to the waveform side shows "(not
                // set)".
                if (value == "") { value = "(not set)"; }
                // Goes through the waveform view model when one exists so that its bindings are
                // notified; otherwise it writes the waveform option directly.
                if (WaveformOptionViewModel.Instance == null) { _WaveformOption.CPMPath = value; } else { WaveformOptionViewModel.Instance.CPMPath = value; }
            }
        }
        /// <summary>
        /// Backing field for ServerIdx; the constructor sets it through the property, so
        /// constructing the page also saves the CPM options.
        /// </summary>
        int _ServerIdx;
        public bool IsAutoAddCP { get => _CPMOption.IsAutoAddCP; set { this.RaiseAndSetIfChanged(ref _CPMOption.IsAutoAddCP, value); } }
        public bool IsExcludeSearch { 
            get => elvezoOptions.Instance.CPMOption.IsExcludeSearch;  
            set {           
                // The message reaches every instance's subscription, including this one, so each
                // open page refreshes its IsExcludeSearch binding.
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.CPMOption.IsExcludeSearch, value);
                MessageBus.Current.SendMessage(new elvezo.Models.Options.CPMOptionChangedMessage());
            }
        }
        public bool IsAutoPaging { get => _CPMOption.IsAutoPaging; set { this.RaiseAndSetIfChanged(ref _CPMOption.IsAutoPaging, value); } }
        public bool IsHQStoreDownloads { get => _CPMOption.IsHQStoreDownloads; set { this.RaiseAndSetIfChanged(ref _CPMOption.IsHQStoreDownloads, value); } }
        public bool IsForceFlac { get => _CPMOption.IsForceFlac; 
            
            set 
            {
                this.RaiseAndSetIfChanged(ref _CPMOption.IsForceFlac, value);
                // Only PSESoundViewModel entries in ResultsViewModel.Instance.SoundTable change;
                // other sound types keep their paths.
                foreach (SoundViewModel soundViewModel in ResultsViewModel.Instance.SoundTable)
                {
                    if (soundViewModel is PSESoundViewModel pSESoundViewModel)
                    {
                        if (value == false)
                        {                           
                            // Example: with FLAC off and an empty or null oggUrl, both folder and
                            // path fall back to previewUrl.
                            pSESoundViewModel.folder = (pSESoundViewModel.oggUrl!= null && pSESoundViewModel.oggUrl.Length > 0) ? pSESoundViewModel.oggUrl: pSESoundViewModel.previewUrl;
                            pSESoundViewModel.path = (pSESoundViewModel.oggUrl != null && pSESoundViewModel.oggUrl.Length > 0) ? pSESoundViewModel.oggUrl : pSESoundViewModel.previewUrl;
                        }
                        else
                        {
                            // With FLAC on, a non-empty flacUrl wins; otherwise previewUrl is
                            // used, and oggUrl is not considered.
                            pSESoundViewModel.folder = (pSESoundViewModel.flacUrl != null && pSESoundViewModel.flacUrl.Length > 0) ? pSESoundViewModel.flacUrl : pSESoundViewModel.previewUrl;
                            pSESoundViewModel.path = (pSESoundViewModel.flacUrl != null && pSESoundViewModel.flacUrl.Length > 0) ? pSESoundViewModel.flacUrl : pSESoundViewModel.previewUrl;
                        }
                    }
                }
            } 
        }

        public ICommand OpenFolderCommand { get; }
        public ICommand DeleteCPMPath { get; }
        public ICommand RefreshImagesCommand { get; }
        public ICommand RefreshCPMDBCommand { get; }
        public ReactiveCommand<string, Unit> OpenFolderLocation { get; }

        public CPMOptionViewModel()
        {
            Instance = this;
            OpenFolderCommand = ReactiveCommand.Create(OnOpenFolderCommand);
            OpenFolderLocation = ReactiveCommand.Create<string>(OnOpenFolderLocation);
            DeleteCPMPath = ReactiveCommand.Create(OnDeleteCPMPath);
            RefreshCPMDBCommand = ReactiveCommand.Create(OnRefreshCPMDB);
            RefreshImagesCommand = ReactiveCommand.Create(OnRefreshImages);
            // An empty path or the "Local Path" placeholder is replaced by the app's default local
            // path. The field is written directly, so no notification is raised and nothing is
            // mirrored to the waveform side.
            if (_CPMOption.CloudPackPath == "" || _CPMOption.CloudPackPath.Equals("Local Path"))
            {
                _CPMOption.CloudPackPath = elvezo.Helper.Utils.GetAppCPMLocalPath();
            }            
            // Raises IsExcludeSearch again whenever any page sends CPMOptionChangedMessage.
            MessageBus.Current.Listen<CPMOptionChangedMessage>().Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(IsExcludeSearch));
            });

            // An empty server name is filled from ServerNameOldList, using the main option's login
            // server index.
            if (elvezoOptions.Instance.CPMOption.CloudPackServer == "")
            {
                elvezoOptions.Instance.CPMOption.CloudPackServer = elvezo.Helper.Utils.ServerNameOldList[elvezoOptions.Instance.MainOption.LogInServerIndex];
            }
            
            // Looks the stored name up in CloudPackServers. Example: a name that is not in the
            // list gives index 0, and the ServerIdx setter then overwrites the stored server with
            // CloudPackServers[0] and saves it.
            int serverIdx = ServerList.IndexOf(elvezoOptions.Instance.CPMOption.CloudPackServer);
            if (serverIdx >= 0)
            {
                ServerIdx = serverIdx;
            }
            else
            {
                ServerIdx = 0;
            }
            
        }
        private async void OnRefreshImages()
        {
            // If the last special key was LeftCtrl (not macOS) or LWin (macOS), the CPM folder is
            // opened instead of refreshing.
            if ((Utils.LastSpecialKeyDown == Key.LeftCtrl && !elvezo.Helper.Utils.IsMacOS()) || (Utils.LastSpecialKeyDown == Key.LWin && elvezo.Helper.Utils.IsMacOS()))
            {
                Utils.OpenUrl(elvezo.Helper.Utils.GetAppCPMPath());
                return;
            }

            ContentDialogResult result = await Utils.ShowQuestion("Refresh CPM Images and Icons:", "Download and Refresh all CloudPack Images and Icons now?   \r\n\r\nNOTE: This will be done in the background and you can continue to work while all images are being refreshed.");

            if (result != ContentDialogResult.Primary)
                return;
            try
            { 
                string iconsPath = elvezo.Helper.Utils.GetAppCPMIconsPath();
                // Every file under the icons folder, at any depth, is deleted, and any single
                // failure is ignored. The folders themselves stay. An exception from GetFiles
                // jumps to the outer catch, and then no download is scheduled.
                var iconfiles = Directory.GetFiles(iconsPath, "*.*", System.IO.SearchOption.AllDirectories); // Use "*.*" to search for all files
                foreach (string filePath in iconfiles)
                {
                    try
                    {
                        File.Delete(filePath);
                    } catch
                    {

                    }
                }
                // The same file-by-file deletion is applied to the CloudPack images folder.
                string cpImagesPath = elvezo.Helper.Utils.GetAppCPMImagesPath();
                var imagefiles = Directory.GetFiles(cpImagesPath, "*.*", System.IO.SearchOption.AllDirectories); // Use "*.*" to search for all files
                foreach (string filePath in imagefiles)
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch
                    {

                    }
                }
                // Downloads run on the task pool so the UI keeps working. They go in this order:
                // the general images, then each free pack's icon, then each purchased pack's
                // image, all for the server name from the license view model.
                Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
                {
                    string ServerName = LicenseWindowViewModel.Instance.GetServerName();

                    CPManager.DownloadImages(ServerName);
                    foreach (var fcp in NodeTreeViewModel.Instance.FreeCPs)
                    {
                        CPManager.DownloadFreeCPIcon(ServerName, fcp.sku);
                    }
                    foreach (var purchasedcp in NodeTreeViewModel.Instance.PurchasedCPs.cloudpacks)
                    {
                        CPManager.DownloadPurchasedCPImage(ServerName, purchasedcp.SKU);
                    }

                    // The tree refresh and the completion message must run on the main thread, so
                    // they are scheduled back there.
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        NodeTreeViewModel.Instance.RefreshCPItems();
                        Utils.ShowInfoMessage(LogEventType.Information, "CloudPack Images/Icons Refresh Completed:", $"All cloud images and icons have been fully refreshed.  Restart elvezo now to see the updated images.");
                    });
                });
            } catch (Exception ex)
            { 
            
            }

        }
        private async void OnRefreshCPMDB()
        {
            // Uses the same modifier check as the images refresh; here it opens the current
            // login's user database folder.
            if ((Utils.LastSpecialKeyDown == Key.LeftCtrl && !elvezo.Helper.Utils.IsMacOS()) || (Utils.LastSpecialKeyDown == Key.LWin && elvezo.Helper.Utils.IsMacOS()))
            {
                Utils.OpenUrl(elvezo.Helper.Utils.GetAppCPMUserDBPath(LicenseWindowViewModel.Instance.LoginId));
                return;
            }

            // Stops at once when IsDBProcessing(true) reports true.
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) { return; }

            ContentDialogResult result = await Utils.ShowQuestion("Clear CloudPack Databases:", "Clear All the CloudPack Databases? This will Deactivate all the CloudPacks, then simply Reactivate each CloudPack to download the latest version of it's Database.");

            if (result != ContentDialogResult.Primary)
                return;

            // The database path is taken before the wait dialog appears, and the nested callbacks
            // below use it.
            string path = elvezo.Helper.Utils.GetAppCPMUserDBPath(LicenseWindowViewModel.Instance.LoginId);
            try
            {
                
                // The wait dialog stays up through deactivation, file deletion and orphan cleanup;
                // it is hidden only in the final main-thread step of the cleanup chain.
                MainWindowViewModel.Instance.ShowWaitDialog("Refreshing All CloudPack Databases:", "Please Wait...");
                var cloudPacks = NodeTreeViewModel.Instance.CloudPacks;
                // File deletion waits until DeactivateAllCloudPacks invokes its callback, and then
                // runs on the main thread. The surrounding catch covers only exceptions thrown
                // before that callback is scheduled.
                cloudPacks.DeactivateAllCloudPacks(() =>
                {
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {                        
                        // Each file under the user database folder is deleted, at any depth.
                        // Failures are ignored here and reported by the later check.
                        var files = Directory.GetFiles(path, "*.*", System.IO.SearchOption.AllDirectories); // Use "*.*" to search for all files
                        foreach (string filePath in files)
                        {
                            try
                            {
                                File.Delete(filePath);
                            }                         
                            catch 
                            {
                                
                            } 
                        }
                        MainWindowViewModel.Instance.ShowWaitDialog("Detecting and Cleaning Up Orphans", "Please Wait...", false);
                        // Runs orphan cleanup on the database provider, waits 1.5 seconds, then
                        // hides the dialog, reports the result and reruns the search on the main
                        // thread.
                        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                        {
                            var db = ((App)App.Current).GetDBProvider();
                            await db.CleanUpOrphansAsync();
                            await Task.Delay(1500);
                            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                            {
                                MainWindowViewModel.Instance.HideWaitDialog();
                                Utils.ShowMessage(LogEventType.Information, "All CloudPack Databases Cleared:", "When you next Activate any pack, the most current Database will be downloaded.");
                                ResultsViewModel.Instance.DoSearch(false);
                            });
                        });

                        // This check is scheduled separately and is not ordered against the
                        // cleanup job. After 1 second it lists the folder again, and any file
                        // still present, for example a locked one, brings up a warning with a View
                        // Folder button.
                        Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                        {
                            await Task.Delay(1000);
                            // Reassigns the captured files variable, which the deletion loop above
                            // no longer needs.
                            files = Directory.GetFiles(path, "*.*", System.IO.SearchOption.AllDirectories); // Use "*.*" to search for all files
                            if (files.Length > 0)
                            {
                                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                                {
                                    Utils.ShowInfoMessageWithAction(LogEventType.Warning, "Not All Database Files Removed:", "To remove them manually, click the button below and delete the remaining when elvezo is closed." + Environment.NewLine + path, "View Folder", false, 0, true, false, () =>
                                    {
                                        elvezo.Helper.Utils.OpenFolder(path);
                                    }, null);
                                });
                            }
                        });
                    });
                });
            }           
            catch { } 
        }
        public List<string> ServerList
        {
            // Each read builds a new List from CloudPackServers, so IndexOf in the constructor
            // works on a fresh list.
            get => elvezo.Helper.Utils.CloudPackServers.ToList();
            
        }
        public int ServerIdx {
            get => _ServerIdx;
            set
            {
                this.RaiseAndSetIfChanged(ref _ServerIdx, value);
                // The index must be valid for CloudPackServers. The chosen name is saved
                // immediately through SaveCPMOption.
                elvezoOptions.Instance.CPMOption.CloudPackServer = elvezo.Helper.Utils.CloudPackServers[value];
                elvezoOptions.Instance.SaveCPMOption();
            }
        }       

        private async void OnOpenFolderCommand()
        {
            // Opens the platform folder picker for a single folder; a cancelled or empty result
            // leaves the path unchanged.
            var storageProvider = MainWindow.Instance.StorageProvider;
            var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select A Folder",
                AllowMultiple = false
            });
            if (folders == null || folders.Count == 0) { return; }
            // Uses the unescaped AbsolutePath unless the URI's host name type is something other
            // than Basic, in which case LocalPath is used.
            string folderPath = elvezo.Helper.Utils.UnescapeDataString(folders[0].Path.AbsolutePath);
            if (folders[0].Path.HostNameType != UriHostNameType.Basic)
            { folderPath = folders[0].Path.LocalPath; }
            if (folderPath == null)
            { return; }
            // With no current path there is nothing to move, so the new folder is simply stored.
            if (string.IsNullOrEmpty(CloudPackPath))
            { CloudPackPath = folderPath; return; }
            // Trailing separators are trimmed so the prefix test behaves the same whether or not
            // the stored path ends with one. Example: current "/data/packs/" and picked
            // "/data/packs/sub" match, so only the path changes and no files move, because a
            // folder cannot be moved into its own subfolder.
            string currentPath = CloudPackPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (folderPath.StartsWith(currentPath + Path.DirectorySeparatorChar) || folderPath.StartsWith(currentPath + Path.AltDirectorySeparatorChar))
            {
                await Utils.ShowDialog("The CloudPack LocalPath was Changed:", $"But can't move the sub folders and files cuz Target Path is the sub folder of Current Path.");                
                CloudPackPath = folderPath;
                return;
            }
            // Picking the current folder again does nothing. A Primary answer moves the contents
            // before the path is switched.
            if (CloudPackPath != folderPath)
            {
                ContentDialogResult result = await Utils.ShowQuestion("The CloudPack LocalPath was Changed:", $"This will move the files to the new location.  Choose 'No' to cancel.");
                if (result == ContentDialogResult.Primary)
                {
                    try
                    {
                        CopyFilesRecursively(CloudPackPath, folderPath);
                    }
                    catch (Exception ex)
                    {
                        // On failure the stored path keeps its old value, while the files already
                        // moved stay in the new folder.
                        await Utils.ShowDialog("The CloudPack LocalPath was Not Changed:", $"Not all files could be moved, so the files are now split between these folders:{Environment.NewLine}{CloudPackPath}{Environment.NewLine}{folderPath}{Environment.NewLine}{ex.Message}");
                        return;
                    }
                }
                CloudPackPath = folderPath;
            }
        }
        /// <summary>
        /// Moves files, overwriting existing ones, and deletes each source subfolder after moving
        /// it; the top source folder itself remains. Any error stops the rest and is passed to the caller.
        /// </summary>
        static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            try
            {
                // CreateDirectory also succeeds when the target already exists, so moving into an
                // existing folder works.
                Directory.CreateDirectory(targetPath);

                foreach (string fileName in Directory.GetFiles(sourcePath))
                {
                    string fileName2 = Path.GetFileName(fileName);
                    string destFile = Path.Combine(targetPath, fileName2);
                    // Overwrite is true, so a file with the same name at the target is replaced.
                    File.Move(fileName, destFile, true);
                }

                foreach (string subdirectoryPath in Directory.GetDirectories(sourcePath))
                {
                    string subdirectoryPath2 = Path.GetFileName(subdirectoryPath);
                    string destSubDir = Path.Combine(targetPath, subdirectoryPath2);
                    // Recursing first empties the subfolder of its files before the recursive
                    // Delete below removes it along with any empty folders left.
                    CopyFilesRecursively(subdirectoryPath, destSubDir);
                    System.IO.Directory.Delete(subdirectoryPath, true);
                }
            }        
            catch (Exception ex)
            {
                // A bare throw keeps the original stack; OnOpenFolderCommand catches it and shows
                // the failure dialog.
                throw;
            }
        }
        private void OnOpenFolderLocation(string folderPath)
        {
            Utils.OpenUrl(folderPath);
        }
        private async void OnDeleteCPMPath()
        {
            ContentDialogResult result = await Utils.ShowQuestion("Clear the 'Local Path'", $"Do you want to 'Clear' the set 'Local Path'? FYI: Removing this path will also delete the _wfCache folders for non-Localized.");
            if (result == ContentDialogResult.Primary)
            {
                // Only the _wfCache folders at any depth are deleted; other files and folders remain.
                string[] directories = Directory.Exists(CloudPackPath) ? Directory.GetDirectories(CloudPackPath, "_wfCache", SearchOption.AllDirectories) : Array.Empty<string>();

                // Each matched _wfCache folder is deleted with its contents, and any single
                // failure is ignored.
                foreach (string directory in directories)
                {
                    try
                    {
                        Directory.Delete(directory,true);
                    } catch {  }
                }
                // Clearing through the property also sends "(not set)" to the waveform settings.
                CloudPackPath = "";
                
            }
        }
    }
}

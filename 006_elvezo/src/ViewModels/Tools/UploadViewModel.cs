/*
 * Drives an upload panel where the user picks a file source and a mode, validates, and then
 * uploads to a storage bucket. ValidateFilesAsync gathers paths through CollectFilesAsync, checks
 * them against the mode's rules, and stores the accepted list in _validatedFiles while setting
 * IsValidated. Changing the mode, the source or the group clears IsValidated, so StartUploadAsync
 * will not run until validation is repeated. StartUploadAsync sends each file through
 * UploadStorageService and reports per-file progress. Its CancellationTokenSource is shared with
 * CancelUploadCommand so a running upload can be stopped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Dock.Model.Mvvm.Controls;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Services;
using elvezo.ViewModels.Documents;

namespace elvezo.ViewModels.Tools
{
    /// <summary>The upload panel (dock tool "Upload").</summary>
    public class UploadViewModel : Tool
    {
        /// <summary>
        /// Each constructor call overwrites this, so it refers to the most recently created panel.
        /// </summary>
        public static UploadViewModel Instance;

        private UploadMode _currentMode;
        private StorageProviderType _currentStorageProvider;
        private FileSourceType _currentFileSource;
        private Group _selectedGroup;
        private string _accessKey = string.Empty;
        private string _secretKey = string.Empty;
        private string _bucketName = string.Empty;
        private string _region = string.Empty;
        private bool _useManagedStorage;
        private string _cloudPackName = string.Empty;
        private string _sfxSwapName = string.Empty;
        private string _sfxSwapEmail = string.Empty;
        private bool _sfxSwapTermsAccepted;
        private bool _sfxSwapSubscribe;
        private int _fileCount;
        private bool _convertToFLAC;
        private bool _encryptFiles;
        private bool _isProcessing;
        private bool _isValidated;
        private double _progressPercentage;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Holds the paths accepted by the last successful validation and is replaced, not edited,
        /// on each later success. StartUploadAsync only reads it after checking IsValidated.
        /// </summary>
        private List<string> _validatedFiles = new List<string>();
        /// <summary>
        /// Non-null only while StartUploadAsync runs. CancelUploadCommand uses a null-conditional
        /// call, so pressing cancel outside an upload does nothing.
        /// </summary>
        private CancellationTokenSource _cancellation;

        public UploadViewModel()
        {
            Instance = this;
            ValidateFilesCommand = new AsyncRelayCommand(ValidateFilesAsync);
            TestConnectionCommand = new AsyncRelayCommand(TestConnectionAsync);
            StartUploadCommand = new AsyncRelayCommand(StartUploadAsync);
            CancelUploadCommand = new RelayCommand(() => _cancellation?.Cancel());
        }

        public IList<KeyValuePair<UploadMode, string>> UploadModeOptions { get; } = new List<KeyValuePair<UploadMode, string>>
        {
            new(UploadMode.PersonalCloudPack, "Personal CloudPack"),
            new(UploadMode.SFXSwap, "SFX Swap"),
            new(UploadMode.SES, "SES")
        };

        public IList<KeyValuePair<StorageProviderType, string>> StorageProviderOptions { get; } = new List<KeyValuePair<StorageProviderType, string>>
        {
            new(StorageProviderType.Wasabi, "Wasabi"),
            new(StorageProviderType.AmazonS3, "Amazon S3"),
            new(StorageProviderType.GoogleCloud, "Google Cloud Storage")
        };

        public ObservableCollection<Group> AvailableGroups { get; } = new ObservableCollection<Group>();

        public UploadMode CurrentMode
        {
            get => _currentMode;
            set
            {
                // SetProperty returns false when the value is unchanged, so picking the same mode
                // again keeps the current validation.
                if (!SetProperty(ref _currentMode, value)) return;
                OnPropertyChanged(nameof(IsCloudPackMode));
                OnPropertyChanged(nameof(IsSFXSwapMode));
                // The mode decides which checks apply (WAV-only and the 100-file limit, or name
                // and keys), so an earlier validation no longer holds.
                IsValidated = false;
            }
        }

        public bool IsCloudPackMode => CurrentMode == UploadMode.PersonalCloudPack;

        public bool IsSFXSwapMode => CurrentMode == UploadMode.SFXSwap;

        public StorageProviderType CurrentStorageProvider { get => _currentStorageProvider; set => SetProperty(ref _currentStorageProvider, value); }
        public string AccessKey { get => _accessKey; set => SetProperty(ref _accessKey, value); }
        public string SecretKey { get => _secretKey; set => SetProperty(ref _secretKey, value); }
        public string BucketName { get => _bucketName; set => SetProperty(ref _bucketName, value); }
        public string Region { get => _region; set => SetProperty(ref _region, value); }
        public bool UseManagedStorage { get => _useManagedStorage; set => SetProperty(ref _useManagedStorage, value); }
        public string CloudPackName { get => _cloudPackName; set => SetProperty(ref _cloudPackName, value); }
        public string SfxSwapName { get => _sfxSwapName; set => SetProperty(ref _sfxSwapName, value); }
        public string SfxSwapEmail { get => _sfxSwapEmail; set => SetProperty(ref _sfxSwapEmail, value); }
        public bool SfxSwapTermsAccepted { get => _sfxSwapTermsAccepted; set => SetProperty(ref _sfxSwapTermsAccepted, value); }
        public bool SfxSwapSubscribe { get => _sfxSwapSubscribe; set => SetProperty(ref _sfxSwapSubscribe, value); }
        public bool ConvertToFLAC { get => _convertToFLAC; set => SetProperty(ref _convertToFLAC, value); }
        public bool EncryptFiles { get => _encryptFiles; set => SetProperty(ref _encryptFiles, value); }
        public int FileCount { get => _fileCount; set => SetProperty(ref _fileCount, value); }
        public bool IsProcessing { get => _isProcessing; set => SetProperty(ref _isProcessing, value); }
        public bool IsValidated { get => _isValidated; set => SetProperty(ref _isValidated, value); }
        public double ProgressPercentage { get => _progressPercentage; set => SetProperty(ref _progressPercentage, value); }
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        /// <summary>A new source (or group) must be validated again before an upload.</summary>
        public FileSourceType CurrentFileSource
        {
            get => _currentFileSource;
            set
            {
                if (!SetProperty(ref _currentFileSource, value)) return;
                IsValidated = false;
            }
        }

        public Group SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                if (!SetProperty(ref _selectedGroup, value)) return;
                IsValidated = false;
            }
        }

        public ICommand ValidateFilesCommand { get; }
        public ICommand TestConnectionCommand { get; }
        public ICommand StartUploadCommand { get; }
        public ICommand CancelUploadCommand { get; }

        /// <summary>Reads the catalogue's groups for the Collection source.</summary>
        public async Task LoadGroupsAsync()
        {
            try
            {
                // When no database provider is available, an empty list is used and the group list
                // ends up empty.
                var db = ((App)Avalonia.Application.Current).GetDBProvider();
                var groups = db == null ? new List<Group>() : await db.OnGetGroupAllAsync();
                // AvailableGroups is bound to the view, so it is rebuilt on the UI thread.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The selection is restored by id because the rebuilt list holds the newly
                    // read Group objects. If that id is gone, SelectedGroup becomes null.
                    long? selected = SelectedGroup?.idGroup;
                    AvailableGroups.Clear();
                    foreach (var group in groups.OrderBy(g => g.GroupName))
                        AvailableGroups.Add(group);
                    SelectedGroup = AvailableGroups.FirstOrDefault(g => g.idGroup == selected);
                });
            }
            catch (Exception ex)
            {
                // A failure is only logged, and AvailableGroups keeps whatever it held before.
                Utils.LogWrite(LogEventType.Error, $"Upload: reading groups failed: {ex.Message}");
            }
        }

        /// <summary>The full paths of the chosen source's files.</summary>
        private async Task<List<string>> CollectFilesAsync()
        {
            switch (CurrentFileSource)
            {
                case FileSourceType.CurrentTaglist:
                    // A missing taglist instance or no selected tag gives an empty list through
                    // the null-conditional chain and the ?? fallback.
                    return TaglistViewModel.Instance?.SelectedTag?.TagChildren.Select(t => t.TagModel.sFullPath).ToList() ?? new List<string>();
                case FileSourceType.SelectedResults:
                    return ResultsViewModel.Instance?.SelectedSounds.Select(s => s.GetFullPath()).ToList() ?? new List<string>();
                default:
                    // Without a group, the empty list makes validation report that there are no
                    // files.
                    if (SelectedGroup == null) return new List<string>();
                    var db = ((App)Avalonia.Application.Current).GetDBProvider();
                    // Group rows without a sound id are skipped. An empty id array skips the sound
                    // query below.
                    var ids = (await db.ReadGroupSound(SelectedGroup.idGroup)).Where(g => g.idSound.HasValue).Select(g => g.idSound.Value).ToArray();
                    var sounds = ids.Length == 0 ? new List<Sound>() : await db.OnGetSoundFromIdsAsync(ids);
                    return sounds.Select(s => new SoundViewModel(s).GetFullPath()).ToList();
            }
        }

        /// <summary>
        /// Checks the source's files and the mode's fields: the files must exist (SFX Swap takes up to 100
        /// WAV files); a CloudPack needs its name and the storage's keys and bucket.
        /// </summary>
        private async Task ValidateFilesAsync()
        {
            IsValidated = false;
            // Empty paths are dropped and exact duplicates are removed, so the same file chosen
            // twice counts once. Distinct compares strings case-sensitively.
            var files = (await CollectFilesAsync()).Where(f => !string.IsNullOrEmpty(f)).Distinct().ToList();
            FileCount = files.Count;
            var missing = files.Where(f => !File.Exists(f)).ToList();
            // The checks run in this order and only the first failing one is reported. For
            // example, 120 SFX Swap files that include an .mp3 produce the WAV message, not the
            // count message.
            string problem =
                files.Count == 0 ? "No files to upload in the chosen source." :
                missing.Count > 0 ? $"{missing.Count} file(s) not found, e.g. {missing[0]}" :
                IsSFXSwapMode && files.Any(f => !f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) ? "SFX Swap only accepts .wav files." :
                IsSFXSwapMode && files.Count > 100 ? "SFX Swap accepts up to 100 files at a time." :
                IsCloudPackMode && string.IsNullOrWhiteSpace(CloudPackName) ? "Enter a CloudPack name." :
                IsCloudPackMode && (string.IsNullOrWhiteSpace(AccessKey) || string.IsNullOrWhiteSpace(SecretKey) || string.IsNullOrWhiteSpace(BucketName))
                    ? "Enter the storage's access key, secret key and bucket." : null;
            if (problem != null)
            {
                StatusMessage = problem;
                return;
            }
            // The list is kept only when every check passes. A failed validation leaves the
            // previous list in place but IsValidated false.
            _validatedFiles = files;
            IsValidated = true;
            StatusMessage = $"{files.Count} file(s) ready to upload.";
        }

        /// <summary>
        /// A new service is built from the current field values on every call, so edits to the keys
        /// or the bucket apply to the next test or upload.
        /// </summary>
        private UploadStorageService CreateStorage() =>
            new UploadStorageService(CurrentStorageProvider, AccessKey, SecretKey, BucketName, Region, UseManagedStorage);

        private async Task TestConnectionAsync()
        {
            try
            {
                // The service is disposed when the try block ends, whether the test succeeds or
                // throws.
                using var storage = CreateStorage();
                StatusMessage = await storage.TestConnectionAsync() ? "Connection OK." : "Connection failed: check the keys and bucket.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Connection failed: {ex.Message}";
            }
        }

        /// <summary>Uploads the validated files one after another as "CloudPack name/file name" in the bucket.</summary>
        private async Task StartUploadAsync()
        {
            // A second start while IsProcessing is true is ignored.
            if (!IsValidated || IsProcessing) return;
            // SFX Swap and SES sources can pass validation but stop here with a message.
            if (!IsCloudPackMode)
            {
                StatusMessage = "Only Personal CloudPack uploads go to a storage here.";
                return;
            }

            _cancellation = new CancellationTokenSource();
            IsProcessing = true;
            ProgressPercentage = 0;
            int done = 0;
            try
            {
                using var storage = CreateStorage();
                // The loop runs over a copy, so a validation that replaces _validatedFiles during
                // the upload does not change the files being sent.
                var files = _validatedFiles.ToList();
                foreach (string file in files)
                {
                    StatusMessage = $"Uploading {Path.GetFileName(file)} ({done + 1} of {files.Count})...";
                    // The finished count is captured for each file because the progress callback
                    // runs later, when done may already have moved on.
                    int before = done;
                    // Progress<T> raises its callback on the context captured here. The callback
                    // maps a file's 0–100 percent into its share of the total. For example, with 4
                    // files, the second file at 50 gives (1 + 0.5) × 100 / 4 = 37.5.
                    var progress = new Progress<int>(p => ProgressPercentage = (before + p / 100.0) * 100 / files.Count);
                    // The key joins the trimmed CloudPack name with the file name only, without
                    // its folder.
                    string key = $"{CloudPackName.Trim()}/{Path.GetFileName(file)}";
                    // A false result becomes an exception so the general handler reports how many
                    // files were done and the remaining files are skipped.
                    if (!await storage.UploadFileAsync(file, key, progress, _cancellation.Token))
                        throw new IOException($"{Path.GetFileName(file)} was not stored");
                    done++;
                    // After each file, the bar snaps to the exact completed share, for example 2
                    // of 4 gives 50.
                    ProgressPercentage = done * 100.0 / files.Count;
                }
                StatusMessage = $"Uploaded {done} file(s) to {BucketName}.";
                Utils.LogWrite(LogEventType.Information, $"Upload: {done} file(s) uploaded to {BucketName}/{CloudPackName}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation through the token lands here. Done counts only files that were
                // fully stored.
                StatusMessage = $"Upload cancelled after {done} file(s).";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Upload failed after {done} file(s): {ex.Message}";
                Utils.LogWrite(LogEventType.Error, $"Upload failed: {ex.Message}");
            }
            finally
            {
                // This runs on success, failure and cancel, so the panel is always usable again
                // afterwards.
                IsProcessing = false;
                _cancellation.Dispose();
                // Clearing the source makes a later CancelUploadCommand a no-op instead of
                // touching a disposed source.
                _cancellation = null;
            }
        }
    }
}

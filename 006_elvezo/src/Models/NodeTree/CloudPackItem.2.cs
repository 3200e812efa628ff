/*
 * Represents one cloud pack entry in the node tree and drives adding it to, removing it from and
 * refreshing it in the current sound database. Requests arrive through OnAddRemoveFromDB, which
 * checks the license and hands the item to the CloudPacks root queue, or calls AddRemoveFromDB
 * directly when no root exists; through OnRemove after a confirmation; and through OnUpdateDB.
 * AddRemoveFromDB and OnUpdateDB share a one-slot semaphore and a cancellation source that each
 * new operation replaces. They run database and download work on pool threads and send UI property
 * changes back through Dispatcher.UIThread. Adding splits by Price into a free path with a EULA
 * gate and a paid path, and both end in ProcessAddedCloudPackAsync. Results go to the optional
 * completeAction callback as a success flag, a reason text and a third flag.
 */
using Avalonia.Threading;
using elvezo.CPM;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Interface;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace elvezo.Models.NodeTree
{
    public class CloudPackItem : ChildItemBase
    {
        /// <summary>
        /// Holds the IsShowHide subscription and the cleanup action that nulls four commands. It is
        /// disposed only from Dispose(true).
        /// </summary>
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Shared by OnUpdateDB and AddRemoveFromDB, so only one of them runs for this item at a
        /// time. Each caller waits only 100 ms, so a request that arrives while another is running
        /// is dropped rather than queued.
        /// </summary>
        private readonly SemaphoreSlim _operationSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced by CancelCurrentOperation at the start of every operation. Tokens taken from an
        /// earlier source become cancelled, including those captured by deferred background tasks.
        /// </summary>
        private CancellationTokenSource _operationCancellationSource;
        /// <summary>
        /// Set by both Dispose paths. The command entry points check it and return early, and
        /// AddRemoveFromDB also reports "disposed" to its callback.
        /// </summary>
        private bool _disposed;

        private bool _IsCPSearchable = true;
        private Database.Domain.Entities.CloudPack _Model;
        private string _Description = "";
        private double _DescFontSize = 10;
        private string _ProcessingTitle = "";
        private bool _IsOlder = false;
        private string _ImgUrl = "";
        private bool _IsProcessing = false;
        private bool _IsEnabled = true;
        private bool _IsVisibleRemove = false;

        #region Constructor
        public CloudPackItem()
        {
            // Created up front so that token reads made before the first operation find a live
            // source.
            _operationCancellationSource = new CancellationTokenSource();

            AddRemoveCommand = ReactiveCommand.Create(OnAddRemoveFromDB);
            LocalizeCommand = ReactiveCommand.Create(OnLocalize);
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            UpdateDBCommand = ReactiveCommand.Create(OnUpdateDB);
            // This command is get-only, so the cleanup action registered below cannot null it and
            // it stays set after disposal, unlike the other four.
            CreateCloudPackFilterBlockCommand = ReactiveCommand.Create(PutIntoSearchBlock);

            // Use CompositeDisposable
            var showHideSubscription = this.WhenAnyValue(x => x.IsShowHide)
                  .Subscribe(isVisible =>
                  {
                      ProcessingTitle = isVisible ? Description : Description;
                  });
            // Whenever IsShowHide raises a change, and once when the subscription is made,
            // ProcessingTitle is set back to Description. Callers that show progress text
            // therefore set IsShowHide first and ProcessingTitle after it, because the reverse
            // order would overwrite the text.
            _disposables.Add(showHideSubscription);

            // Runs when _disposables is disposed, which clears the four settable command
            // properties bound by the view.
            _disposables.Add(Disposable.Create(() =>
            {
                // Cleanup logic here
                AddRemoveCommand = null;
                LocalizeCommand = null;
                RemoveCommand = null;
                UpdateDBCommand = null;
            }));
        }

        /// <summary>
        /// Matches by the Id string against the root's current queue. It returns false when the
        /// tree instance or its CloudPacks root is absent.
        /// </summary>
        public bool IsQueued()
        {
            var cloudPackRoot = NodeTreeViewModel.Instance?.CloudPacks;
            if (cloudPackRoot != null)
            {
                var queuedItems = cloudPackRoot.GetQueuedItems();
                return queuedItems.Any(item => item.Id == Id);
            }
            return false;
        }

        /// <summary>
        /// Returns the zero-based index in the root's queue. For example, with queued Ids [7, 3,
        /// 12] and this item's Id "12", it returns 2. It returns -1 when the item is not queued or
        /// there is no root.
        /// </summary>
        public int GetQueuePosition()
        {
            var cloudPackRoot = NodeTreeViewModel.Instance?.CloudPacks;
            if (cloudPackRoot != null)
            {
                var queuedItems = cloudPackRoot.GetQueuedItems();
                for (int i = 0; i < queuedItems.Count; i++)
                {
                    if (queuedItems[i].Id == Id)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
        #endregion

        #region Commands
        /// <summary>
        /// Forces the item visible, then adds at most one CloudPack search block for this Title.
        /// </summary>
        public override void PutIntoSearchBlock()
        {
            if (!IsShowHide)
            {
                IsShowHide = true;
            }

            // Duplicates are found by Title and type, not by Id. If two packs share a Title, only
            // the first one clicked gets a block.
            var existingFilterBlock = SearchBarViewModel.Instance.SearchBlocks
                .Where(x => x.Field == Title && x.Type == PeekItemType.CloudPack)
                .FirstOrDefault();
            if (existingFilterBlock != null)
            {
                return;
            }
            SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, Title, "", "", PeekItemType.CloudPack));
        }

        public ICommand AddRemoveCommand { get; set; }
        public ICommand LocalizeCommand { get; set; }
        public ICommand RemoveCommand { get; set; }
        public ICommand UpdateDBCommand { get; set; }
        public ICommand CreateCloudPackFilterBlockCommand { get; }
        #endregion

        #region Public Properties
        /// <summary>
        /// A non-null Model means the pack is present in the current database. AddRemoveFromDB and
        /// the update path choose between removing and adding by testing it, and removal sets it
        /// back to null.
        /// </summary>
        public Database.Domain.Entities.CloudPack Model
        {
            get => _Model;
            set => this.RaiseAndSetIfChanged(ref _Model, value);
        }

        public bool IsCPSearchable
        {
            get => _IsCPSearchable;
            set => this.RaiseAndSetIfChanged(ref _IsCPSearchable, value);
        }
        public string SKU { get; set; }
        public string SourceName { get; set; }
        public string Description
        {
            get => _Description;
            set => this.RaiseAndSetIfChanged(ref _Description, value);
        }
        public double DescFontSize
        {
            get => _DescFontSize;
            set => this.RaiseAndSetIfChanged(ref _DescFontSize, value);
        }
        public string ProcessingTitle
        {
            get => _ProcessingTitle;
            set => this.RaiseAndSetIfChanged(ref _ProcessingTitle, value);
        }
        public bool IsOlder
        {
            get => _IsOlder;
            set => this.RaiseAndSetIfChanged(ref _IsOlder, value);
        }
        public string Price { get; set; }
        public string Tag { get; set; }
        public string Company { get; set; }
        public string LibraryTitle { get; set; }
        public string LibraryName { get; set; }
        public string DownloadPath { get; set; }
        public string PurchasedDate { get; set; }
        public string VendorEmail { get; set; }
        public string ImgUrl
        {
            get => _ImgUrl;
            set => this.RaiseAndSetIfChanged(ref _ImgUrl, value);
        }
        /// <summary>
        /// True only when Price is null, empty or exactly "0" and no Model is loaded. A Price of
        /// "Free" does not count, and a pack with Model set is never reported free.
        /// </summary>
        public bool IsFreePack
        {
            get
            {
                if ((Price == null || Price.Length == 0 || Price == "0") && Model == null)
                {
                    return true;
                }
                return false;
            }
        }
        public bool IsProcessing
        {
            get => _IsProcessing;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsProcessing, value);
                // Written on every set, even when the value did not change, so the shared
                // main-window flag follows whichever item set IsProcessing last.
                MainWindowViewModel.Instance.IsCloudPackProcessing = value;
            }
        }
        public bool IsEnabled
        {
            get => _IsEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
        }
        public bool IsVisibleRemove
        {
            get => _IsVisibleRemove;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleRemove, value);
        }
        #endregion

        #region Update DB
        /// <summary>
        /// Removes the installed copy if there is one, then downloads a fresh database without
        /// adding it. The user is asked to reactivate the pack afterwards.
        /// </summary>
        private async void OnUpdateDB()
        {
            if (_disposed)
            {
                return;
            }

            // Returns at once when the main window reports database work in progress, before the
            // item lock is touched.
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                return;
            }

            // Try to acquire lock with timeout
            var lockAcquired = await _operationSemaphore.WaitAsync(TimeSpan.FromMilliseconds(100));
            // When another add, remove or update holds the lock for more than 100 ms, this request
            // is only logged and dropped.
            if (!lockAcquired)
            {
                Utils.LogWrite(LogEventType.Warning, $"Update operation already in progress for {Title}");
                return;
            }

            try
            {
                // Cancels tokens left over from the previous operation, such as its deferred table
                // clear, before starting new work.
                CancelCurrentOperation();

                // The check is case-insensitive: an SKU such as "XBBC-000-A" sets isBBC, and that
                // flag triggers a vacuum after removal. A null SKU throws here and is logged by
                // the general catch.
                bool isBBC = SKU.ToLower().Contains("bbc-000");
                var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();

                if (dbProvider == null)
                {
                    Utils.LogWrite(LogEventType.Error, "Database provider not available");
                    return;
                }

                // Set on the calling thread before the hop to the pool. The finally block resets
                // it through the dispatcher, because ConfigureAwait(false) may resume on a pool
                // thread.
                IsProcessing = true;

                // Run the update operation
                await Task.Run(async () =>
                {
                    await HandleUpdateOperationAsync(dbProvider, isBBC);
                }, _operationCancellationSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Utils.LogWrite(LogEventType.Information, $"Update operation cancelled for {Title}");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error in OnUpdateDB for {Title}: {ex.Message}");
            }
            finally
            {
                // Reset UI state
                await Dispatcher.UIThread.InvokeAsync(() => IsProcessing = false);
                // The lock may already have been disposed by Dispose(true) while this operation
                // was running, so that exception is swallowed instead of escaping an async void
                // method.
                try { _operationSemaphore.Release(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Runs on a pool thread, so every property change is sent to the UI thread. A failed
        /// removal is only logged and the download still runs.
        /// </summary>
        private async Task HandleUpdateOperationAsync(IDBProvider dbProvider, bool isBBC)
        {
            // Reads the source that OnUpdateDB just replaced. It falls back to an uncancellable
            // token if the source is missing.
            var cancellationToken = _operationCancellationSource?.Token ?? CancellationToken.None;

            if (Model != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    MainWindowViewModel.Instance.IsAddingCloudPack = true;
                    ProcessingTitle = "Removing...";
                });

                try
                {
                    // A non-numeric Id makes long.Parse throw, and that is logged here the same
                    // way as a failed removal.
                    await dbProvider.RemoveCPDBFromCurrentDB(long.Parse(Id));
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Error removing CloudPack: {ex.Message}");
                }

                if (isBBC)
                {
                    // The 500 ms pause comes before the vacuum wait dialog. Cancelling during the
                    // pause skips the vacuum and the clean-up below.
                    await Task.Delay(500, cancellationToken);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        MainWindowViewModel.Instance.ShowWaitDialog("Shrinking Database...", "Please wait...", false);
                    });

                    try
                    {
                        await Task.Run(async () =>
                        {
                            await dbProvider.RunVacuum();
                        }, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error running vacuum: {ex.Message}");
                    }
                    finally
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            MainWindowViewModel.Instance.HideWaitDialog();
                        });
                    }
                }

                // Clearing Model here makes later add/remove calls take the add path even if the
                // download below fails.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsShowHide = false;
                    this.Model = null;
                    IsVisibleRemove = false;

                    MainWindowViewModel.Instance.IsAddingCloudPack = false;
                });

                // Deferred by 100 ms on the operation's token. Another operation starting within
                // that time cancels the delay, and the table is not cleared.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(100, cancellationToken);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ResultsViewModel.Instance.SoundTable.Clear();
                    });
                }).ConfigureAwait(false);
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ProcessingTitle = "Downloading Database...";
            });

            // Turns the download's completion callback into an awaitable. The callback's path
            // becomes the task result.
            var downloadTcs = new TaskCompletionSource<string>();
            try
            {
                await Task.Run(() =>
                {
                    // Passes true for the fifth argument, whereas the free add path passes IsOlder
                    // there.
                    CPManager.DownloadNewFreeDB(LicenseWindowViewModel.Instance.GetServerName(),
                        LicenseWindowViewModel.Instance.LoginId, SKU, PurchasedDate, true, (string fullPath) =>
                        {
                            downloadTcs.TrySetResult(fullPath);
                        });
                }, cancellationToken);

                // Only the file's existence is checked below. The downloaded database is not added
                // here.
                string downloadedPath = await downloadTcs.Task.ConfigureAwait(false);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (File.Exists(downloadedPath))
                    {
                        IsShowHide = false;
                        IsProcessing = false;
                        ProcessingTitle = Description;
                        // IsOlder is cleared only when the file exists, so a failed download
                        // leaves the item marked as older.
                        IsOlder = false;

                        Utils.ShowInfoMessage(LogEventType.Information, $"CloudPack Updated:", "The Updated CP Database was just Downloaded.\r\nReactivate it now to add the updated SFX to your DB.", 10000);
                    }
                    else
                    {
                        IsShowHide = false;
                        IsProcessing = false;
                        ProcessingTitle = Description;

                        Utils.ShowInfoMessage(LogEventType.Error, $"Problem Downloading CloudPack:", $"Try again in a few minutes.");
                    }
                });
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error downloading database: {ex.Message}");

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsShowHide = false;
                    IsProcessing = false;
                    ProcessingTitle = Description;

                    Utils.ShowInfoMessage(LogEventType.Error, $"Problem Downloading CloudPack:", $"Try again in a few minutes.");
                });
            }
        }
        #endregion

        /// <summary>
        /// Removal bypasses the queue and the license check used by OnAddRemoveFromDB. It only
        /// proceeds when the user picks the primary dialog button.
        /// </summary>
        private async void OnRemove()
        {
            if (_disposed)
            {
                return;
            }

            if (MainWindowViewModel.Instance.IsDBProcessing(true))
            {
                return;
            }

            ContentDialogResult result = await Utils.ShowQuestion($"CloudPack '{Title}' Remove:", $"Are you sure you want to permanently remove this cloudpack?");
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            // Model is still set at this point, so AddRemoveFromDB takes its remove branch.
            AddRemoveFromDB();
        }

        private void OnLocalize()
        {
            // Any SKU containing "-000", in any letter case, is rejected here before the general
            // message.
            if (SKU.ToLower().Contains("-000"))
            {
                Utils.ShowInfoMessage(LogEventType.Error, $"Localize FREE CloudPack:", $"Sorry, Free CloudPacks are not allowed to be Localized.", 2000);
                return;
            }

            Utils.ShowInfoMessage(LogEventType.Warning, $"Localize CloudPack:", $"This feature is not working just yet.  Hang Tight!   ;-)", 2000);
        }

        /// <summary>
        /// Branch order decides the text. For example, Price "Free" wins even with Model loaded.
        /// Price "12" or null with no Model shows the purchase date. Price "0" with no Model shows
        /// the free note. With Model loaded and any other Price, the date is shown only when
        /// PurchasedDate is non-empty.
        /// </summary>
        public void RefreshToolTip()
        {
            if (Price == "Free")
            {
                ToolTip = $"Vendor: {Company}\n\rDescription: {Description}\n\rDate Added: {PurchasedDate}\n\rFree CloudPack";
            }
            else if (Model == null && Price != "0")
            {
                ToolTip = $"Vendor: {Company}\n\rPurchased Date: {PurchasedDate}\n\rDescription: {Description}";
            }
            else if (Model == null && Price == "0")
            {
                ToolTip = $"Vendor: {Company}\n\rDescription: {Description}\n\rFree CloudPack";
            }
            else if (PurchasedDate == null || PurchasedDate.Length == 0)
            {
                ToolTip = $"Vendor: {Company}";
            }
            else
            {
                ToolTip = $"Vendor: {Company}\n\rPurchased Date: {PurchasedDate}";
            }
        }

        #region AddRemove From Database

        /// <summary>
        /// Entry point of the add/remove command. Without an activated license it does nothing and
        /// shows no message.
        /// </summary>
        private void OnAddRemoveFromDB()
        {
            if (_disposed)
            {
                return;
            }

            var licenseWindowVM = LicenseWindowViewModel.Instance;
            if (licenseWindowVM.ActivatedLicense == null)
            {
                return;
            }

            License.License licNow = licenseWindowVM.ActivatedLicense.GetLicense();
            // Only adding is blocked when maintenance has ended, because the test requires Model
            // to be null. Removing an installed pack is still allowed.
            if (licNow != null && licNow.IsMaintenaceEnded() && Model == null)
            {
                // A FreeLicense gets an upgrade offer, and any other license type gets an offer to
                // extend maintenance.
                if (licNow is FreeLicense)
                {
                    Utils.ShowInfoMessageWithAction(LogEventType.Warning, $"CloudPack Streaming Ended:",
                        "Sorry... Your Days of Streaming FREE CloudPacks has ended. 'Upgrade' to a premium version to continue using them.",
                        "Unlock elvezo Premium",
                        false, 0, true, false, () =>
                    {
                        Utils.OpenUrl("https://store.example/premium-unlock/");
                    });
                }
                else
                {
                    Utils.ShowInfoMessageWithAction(LogEventType.Warning, $"CloudPack Streaming Ended:",
                        $"Sorry... FREE CloudPack Streaming requires an active maintenance period.  'Extend' it now to continue using them.",
                        "Extend License Now!",
                        false, 0, true, false, () =>
                    {
                        Utils.OpenUrl("https://store.example/my-account/my-licenses/");
                    });
                }
                return;
            }

            var cloudPackRoot = NodeTreeViewModel.Instance?.CloudPacks;
            if (cloudPackRoot != null)
            {
                // Prevents the same item from being queued twice while it is still waiting.
                if (IsQueued())
                {
                    Utils.LogWrite(LogEventType.Warning, $"CloudPack '{Title}' is already queued for processing. Please wait for queue to process it.");
                    return;
                }

                Utils.LogWrite(LogEventType.Information, $"Queueing CloudPack '{Title}' for add/remove operation");
                cloudPackRoot.EnqueueCloudPackItem(this);

                // The item shows progress as soon as it is queued, before the root processes it.
                // IsShowHide is set before ProcessingTitle so the subscription does not overwrite
                // the text.
                IsProcessing = true;
                IsShowHide = true;
                ProcessingTitle = "Please wait...";
            }
            else
            {
                Utils.LogWrite(LogEventType.Warning, "CloudPackRoot not found, processing directly");
                // Without a root, the add or remove runs at once with no callback and with the
                // EULA check enabled.
                AddRemoveFromDB();
            }
        }

        /// <summary>
        /// Public so the queue can drive it. completeAction receives success, a reason such as
        /// "busy", "provider is null", "cpm-000", "cancelled" or "error: …", and a third flag that
        /// is true only for "no eula" when isCheckEULA is false.
        /// </summary>
        public async void AddRemoveFromDB(Action<bool, string, bool> completeAction = null, bool isCheckEULA = true)
        {
            if (_disposed)
            {
                completeAction?.Invoke(false, "disposed", false);
                return;
            }

            // Try to acquire lock with timeout
            bool lockAcquired = await _operationSemaphore.WaitAsync(TimeSpan.FromMilliseconds(100));
            // A second call within 100 ms of a running operation reports "busy" and does nothing
            // else.
            if (!lockAcquired)
            {
                Utils.LogWrite(LogEventType.Warning, $"Operation already in progress for {Title}");
                completeAction?.Invoke(false, "busy", false);
                return;
            }

            Utils.DeepLogWrite($"CloudPack Adding/Removing:");
            // Integer division by 1024 twice truncates to whole megabytes. For example, 5,500,000
            // bytes logs as 5 MB.
            Utils.DeepLogWrite($"Memory before processing: {GC.GetTotalMemory(false) / 1024 / 1024} MB");

            try
            {
                // The token is taken after the replacement, so it belongs to this operation alone.
                CancelCurrentOperation();
                var cancellationToken = _operationCancellationSource?.Token ?? CancellationToken.None;

                // Playback is paused before any database change. Nothing in this method resumes
                // it.
                MainWindowViewModel.Instance.soundPlayer.Pause();

                var dbProvider = ((App)Avalonia.Application.Current).GetDBProvider();
                if (dbProvider == null)
                {
                    completeAction?.Invoke(false, "provider is null", false);
                    return;
                }

                // "cpm-000" SKUs are never added or removed here. Only the marketplace permission
                // check runs. The finally block still runs because the return happens inside the
                // try.
                if (SKU.ToLower().Contains("cpm-000"))
                {
                    NodeTreeViewModel.Instance.CommonTreeViewModel.CheckPermissionForCloudPackMarketPlace();
                    completeAction?.Invoke(false, "cpm-000", false);
                    return;
                }

                MainWindowViewModel.Instance.IsAddingCloudPack = true;

                bool isBBC = SKU.ToLower().Contains("bbc-000");

                await Task.Run(async () =>
                {
                    // Model is read on the pool thread to choose the branch. A non-null Model
                    // means the pack is installed and is removed.
                    if (Model != null)
                    {
                        await HandleRemoveOperationAsync(dbProvider, isBBC, completeAction, cancellationToken);
                    }
                    else
                    {
                        await HandleAddOperationAsync(dbProvider, isBBC, completeAction, isCheckEULA, cancellationToken);
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled before or during the work, including
                // cancellation by a later operation on this item.
                Utils.LogWrite(LogEventType.Information, $"CloudPack operation cancelled for {Title}");
                completeAction?.Invoke(false, "cancelled", false);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error in AddRemoveFromDB for {Title}: {ex.Message}");
                completeAction?.Invoke(false, $"error: {ex.Message}", false);
            }
            finally
            {
                // Reset UI state
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // This runs even on the EULA path, so IsProcessing is cleared while the dialog
                    // may still be open.
                    MainWindowViewModel.Instance.IsAddingCloudPack = false;
                    IsProcessing = false;
                    MainWindowViewModel.Instance.CheckIsEmptyDB();
                });

                // Swallows the exception raised when Dispose has already released the semaphore's
                // resources.
                try { _operationSemaphore.Release(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Removal is tried up to four times: one attempt plus three retries with 500 ms between
        /// them. If every attempt returned false, the model is kept and failure is reported.
        /// </summary>
        private async Task HandleRemoveOperationAsync(IDBProvider dbProvider, bool isBBC,
            Action<bool, string, bool> completeAction, CancellationToken cancellationToken)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsProcessing = true;
                ProcessingTitle = "Removing...";
            });

            // A short pause after the UI update. Cancellation here throws
            // OperationCanceledException up to AddRemoveFromDB.
            await Task.Delay(100, cancellationToken);

            bool removeResult = false;
            int retryCount = 0;

            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A non-numeric Id throws FormatException, which goes to AddRemoveFromDB's general
                // catch and is reported as "error: …".
                removeResult = await dbProvider.RemoveCPDBFromCurrentDB(long.Parse(Id));
                if (!removeResult && retryCount < 3)
                {
                    await Task.Delay(500, cancellationToken);
                    retryCount++;
                }
            }
            while (!removeResult && retryCount < 3);

            // After a failed removal, Model stays set, so the next call tries removal again.
            if (!removeResult)
            {
                await Dispatcher.UIThread.InvokeAsync(() => ProcessingTitle = Description);
                completeAction?.Invoke(false, "remove failed", false);
                return;
            }

            if (isBBC)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    MainWindowViewModel.Instance.ShowWaitDialog("Shrinking Database...", "Please wait...", false);
                });

                // Unlike the update path, a vacuum exception is not caught here. It reaches
                // AddRemoveFromDB's catch, which reports an error although the rows were already
                // removed. The finally block still hides the wait dialog.
                try
                {
                    await Task.Run(async () =>
                    {
                        await dbProvider.RunVacuum();
                    }, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        MainWindowViewModel.Instance.HideWaitDialog();
                    });
                }
            }

            // Model is cleared and the remove button hidden in one UI step. IsShowHide is set
            // before ProcessingTitle for the subscription's sake.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsProcessing = false;
                IsShowHide = false;
                this.Model = null;
                IsVisibleRemove = false;
                ProcessingTitle = Description;

                // Defer non-critical operations
                _ = Task.Run(async () =>
                {
                    // The empty-database check waits 50 ms on the operation's token. A new
                    // operation within that time cancels it.
                    await Task.Delay(50, cancellationToken);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        MainWindowViewModel.Instance.CheckIsEmptyDB();
                    });
                });
            });


            // Fire-and-forget clear of the results table. Success is reported below without
            // waiting for it.
            _ = Task.Run(async () =>
            {
                await Task.Delay(100, cancellationToken);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ResultsViewModel.Instance.SoundTable.Clear();
                });
            }).ConfigureAwait(false);
            completeAction?.Invoke(true, "removed", false);
        }

        private async Task HandleAddOperationAsync(IDBProvider dbProvider, bool isBBC,
            Action<bool, string, bool> completeAction, bool isCheckEULA, CancellationToken cancellationToken)
        {
            // Only packs priced exactly "Free" pass the EULA gate. The exact, case-sensitive SKUs
            // "FREE-000" and "PSE2-000" skip it.
            if (Price == "Free" && SKU != "FREE-000" && SKU != "PSE2-000")
            {
                bool isAgree = Utils.IsAgreeOnEULA(SKU, LicenseWindowViewModel.Instance.LoginId, !isCheckEULA);
                if (!isAgree)
                {
                    // When isCheckEULA is false, no dialog is shown and the caller gets "no eula"
                    // with the third flag set to true.
                    if (!isCheckEULA)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => IsProcessing = false);
                        completeAction?.Invoke(false, "no eula", true);
                    }
                    else
                    {
                        // The dialog runs on the UI thread and is not awaited, so this add returns
                        // and AddRemoveFromDB's finally block runs right away.
                        _ = Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            await HandleEULADialogAsync(isBBC, completeAction, isCheckEULA);
                        });
                    }
                    return;
                }

                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The EULA file name is the SKU text before the first '-'. For example,
                        // "ACME-012" gives "ACME.rtf". It is downloaded in the background only
                        // when missing, and errors are only logged.
                        string name = SKU.Split('-')[0];
                        string path = Path.Combine(Utils.GetAppCPMUserEULAPath(LicenseWindowViewModel.Instance.LoginId), $"{name}.rtf");
                        if (!File.Exists(path))
                        {
                            CPManager.DownloadEULA(name, LicenseWindowViewModel.Instance.GetServerName(), LicenseWindowViewModel.Instance.LoginId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error downloading EULA: {ex.Message}");
                    }
                }, cancellationToken).ConfigureAwait(false);
            }

            // Anything other than exactly "Free", including null, takes the paid path. The second
            // test is therefore always true when reached.
            if (Price != "Free")
            {
                await HandlePaidCloudPackOperationAsync(dbProvider, completeAction, cancellationToken);
            }
            else if (Price == "Free")
            {
                await HandleFreeCloudPackOperationAsync(dbProvider, completeAction, cancellationToken);
            }
        }

        /// <summary>
        /// Waits on the shared EULA view's CloseAction. An accept calls AddRemoveFromDB again,
        /// which takes the lock anew. The original call does not await this dialog, so its lock is
        /// released before the user answers.
        /// </summary>
        private async Task HandleEULADialogAsync(bool isBBC, Action<bool, string, bool> completeAction, bool isCheckEULA)
        {
            var eulaCompletionSource = new TaskCompletionSource<bool>();

            EULAView.Instance.SKU = SKU;
            // Overwrites any earlier CloseAction on the shared view. The dialog's IsAgree value at
            // closing completes the wait below.
            EULAView.Instance.CloseAction = () =>
            {
                bool isAgree = EULAWindowViewModel.Instance.IsAgree;
                eulaCompletionSource.TrySetResult(isAgree);
            };

            EULAWindowViewModel.Instance.IsBBC = isBBC;
            EULAWindowViewModel.Instance.VendorEmail = VendorEmail;
            EULAWindowViewModel.Instance.SetEULAText(Company, LicenseWindowViewModel.Instance.UserEmail, EULAWindowViewModel.Instance.VendorEmail);

            MainWindowViewModel.Instance.IsVisibleEULAView = true;
            EULAView.Instance.EULAWindow_Opened();

            try
            {
                // This method is started on the UI thread, so the property sets after the await
                // run there too.
                bool isAgree = await eulaCompletionSource.Task;
                if (!isAgree)
                {
                    IsProcessing = false;
                    IsShowHide = false;
                    ProcessingTitle = Description;
                    completeAction?.Invoke(false, "no eula", false);
                }
                else
                {
                    IsProcessing = false;
                    // Only reached with isCheckEULA true, so the new call checks the EULA again.
                    // It gets the same completeAction, which receives the final result.
                    AddRemoveFromDB(completeAction, isCheckEULA);
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error in EULA dialog: {ex.Message}");
                IsProcessing = false;
                completeAction?.Invoke(false, "eula error", false);
            }
        }

        private async Task HandlePaidCloudPackOperationAsync(IDBProvider dbProvider,
            Action<bool, string, bool> completeAction, CancellationToken cancellationToken)
        {
            string downloadFolder = Utils.GetAppCPMUserDBPath(LicenseWindowViewModel.Instance.LoginId);
            // The cached file name derives from the SKU and LoginId, so each user gets a separate
            // file per pack.
            string dbname = Encryption.Encrypt(SKU, LicenseWindowViewModel.Instance.LoginId);
            string serverName = LicenseWindowViewModel.Instance.GetServerName();
            // Each invalid file-name character is replaced by one underscore. For example,
            // "ab/c:d" becomes "ab_c_d".
            dbname = string.Join("_", dbname.Split(Path.GetInvalidFileNameChars()));
            string fullPath = Path.Combine(downloadFolder, dbname + ".db");

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsProcessing = true;
                IsShowHide = true;
            });

            // An existing file is reused without downloading. Only a missing file triggers
            // CPManager.DownloadDB.
            if (!File.Exists(fullPath))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProcessingTitle = "Downloading Database...";
                });

                var downloadTcs = new TaskCompletionSource<string>();

                try
                {
                    CPManager.DownloadDB(serverName, LicenseWindowViewModel.Instance.LoginId, SKU, (string fullDbPath) =>
                    {
                        downloadTcs.TrySetResult(fullDbPath);
                    });

                    string generatedPath = await downloadTcs.Task.ConfigureAwait(false);
                    // An empty path or a missing file counts as a failed download, and the user is
                    // told to retry.
                    if (!string.IsNullOrEmpty(generatedPath) && File.Exists(generatedPath))
                    {
                        await ProcessAddedCloudPackAsync(dbProvider, generatedPath, serverName, completeAction);
                    }
                    else
                    {
                        await HandleDownloadErrorAsync(completeAction);
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Error downloading CloudPack: {ex.Message}");
                    await HandleDownloadErrorAsync(completeAction);
                }
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProcessingTitle = "Adding...";
                });
                await ProcessAddedCloudPackAsync(dbProvider, fullPath, serverName, completeAction);
            }
        }

        /// <summary>
        /// Free packs are always downloaded again. With no LoginId nothing is downloaded and
        /// completeAction reports failure.
        /// </summary>
        private async Task HandleFreeCloudPackOperationAsync(IDBProvider dbProvider,
            Action<bool, string, bool> completeAction, CancellationToken cancellationToken)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsProcessing = true;
            });

            // A null or empty LoginId skips the download and reports "no login". IsProcessing
            // stays true until AddRemoveFromDB's finally block clears it.
            if (!string.IsNullOrEmpty(LicenseWindowViewModel.Instance.LoginId))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsShowHide = true;
                    ProcessingTitle = "Downloading Database...";
                });

                var downloadTcs = new TaskCompletionSource<string>();
                try
                {
                    // IsOlder is passed through, so a pack marked as older is requested
                    // accordingly.
                    CPManager.DownloadNewFreeDB(LicenseWindowViewModel.Instance.GetServerName(),
                        LicenseWindowViewModel.Instance.LoginId, SKU, PurchasedDate, IsOlder,
                        (string fullPath) =>
                        {
                            downloadTcs.TrySetResult(fullPath);
                        });

                    string downloadedPath = await downloadTcs.Task.ConfigureAwait(false);
                    string serverName = LicenseWindowViewModel.Instance.GetServerName();
                    // Failure here reports "download failed". An exception reports "download
                    // error" instead, so callers can tell the two apart.
                    if (File.Exists(downloadedPath))
                    {
                        await ProcessAddedCloudPackAsync(dbProvider, downloadedPath, serverName, completeAction);
                    }
                    else
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            IsShowHide = false;
                            IsProcessing = false;
                            ProcessingTitle = Description;
                            Utils.ShowInfoMessage(LogEventType.Error, $"Problem Downloading CloudPack:",
                                $"Try again in a few minutes.", 0);
                        });
                        completeAction?.Invoke(false, "download failed", false);
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Error downloading free CloudPack: {ex.Message}");
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        IsShowHide = false;
                        IsProcessing = false;
                        ProcessingTitle = Description;
                        Utils.ShowInfoMessage(LogEventType.Error, $"Problem Downloading CloudPack:",
                            $"Try again in a few minutes.", 0);
                    });
                    completeAction?.Invoke(false, "download error", false);
                }
            }
            else
            {
                completeAction?.Invoke(false, "no login", false);
            }
        }

        /// <summary>
        /// Shared last step of both add paths: it adds the downloaded file to the current database
        /// and then loads the new Model.
        /// </summary>
        private async Task ProcessAddedCloudPackAsync(IDBProvider dbProvider, string fullPath,
            string serverName, Action<bool, string, bool> completeAction)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ProcessingTitle = "Adding...";
            });

            try
            {
                // Add to database
                long idCloudPack = await Task.Run(async () =>
                {
                    // Runs on its own pool task. The returned id becomes the item's Id below, but
                    // only when it is positive.
                    return await dbProvider.AddCPDBToCurrentDB(fullPath, serverName, Title, SKU,
                        DownloadPath, Company, PurchasedDate, Description, "", LicenseWindowViewModel.Instance.LoginId);
                }).ConfigureAwait(false);

                // Small delay to ensure DB is updated
                await Task.Delay(500);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Replacing Id lets a later removal parse the new database id. A zero or
                    // negative result keeps the old Id.
                    if (idCloudPack > 0)
                    {
                        Id = idCloudPack.ToString();
                    }

                    IsShowHide = true;
                    IsProcessing = false;
                    IsOlder = false;
                    ProcessingTitle = Description;

                    // The remove button appears only for SKUs starting with the case-sensitive
                    // prefix "ABS".
                    if (SKU.StartsWith("ABS"))
                    {
                        IsVisibleRemove = true;
                    }

                    // Load the CloudPack model
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // The Model load is not awaited. completeAction below can run while
                            // Model is still null, and until it is set a new call would take the
                            // add path.
                            var provider = ((App)Avalonia.Application.Current).GetDBProvider();
                            if (provider != null)
                            {
                                var cloudPack = await provider.OnGetCloudPackAsync(idCloudPack);
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    this.Model = cloudPack;
                                });
                            }

                            // Update UI
                            await Task.Delay(50);
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                MainWindowViewModel.Instance.CheckIsEmptyDB();
                            });
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite(LogEventType.Error, $"Error in deferred operations: {ex.Message}");
                        }
                    });
                });

                // Success is reported as soon as the database add and UI update finish.
                completeAction?.Invoke(true, "added", false);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error processing added CloudPack: {ex.Message}");
                // Any exception from the add or the UI step is reported as "downloading error",
                // the same as a failed download.
                await HandleDownloadErrorAsync(completeAction);
            }
        }

        private async Task HandleDownloadErrorAsync(Action<bool, string, bool> completeAction)
        {
            // Puts the item back to its idle, hidden state and shows a retry message.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ProcessingTitle = Description;
                IsProcessing = false;
                IsShowHide = false;
                IsVisibleRemove = false;

                Utils.ShowInfoMessage(LogEventType.Warning, $"'{Title}' Download Error: ", $"Retry downloading this CloudPack again later.", 0);
            });

            // The empty-database check is deferred by 50 ms with no token, so a new operation does
            // not cancel it.
            _ = Task.Run(async () =>
            {
                await Task.Delay(50);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    MainWindowViewModel.Instance.CheckIsEmptyDB();
                });
            });

            completeAction?.Invoke(false, "downloading error", false);
        }
        #endregion

        // Cancellation and cleanup
        private void CancelCurrentOperation()
        {
            try
            {
                // Cancels first, so tokens held by deferred tasks see cancellation, then disposes
                // the source and installs a fresh one.
                _operationCancellationSource?.Cancel();
                _operationCancellationSource?.Dispose();
                _operationCancellationSource = new CancellationTokenSource();
            }
            catch (ObjectDisposedException)
            {
                // If the source was already disposed, as after Dispose(true), Cancel throws and a
                // new source is installed anyway.
                _operationCancellationSource = new CancellationTokenSource();
            }
        }

        #region IDisposable Pattern
        /// <summary>
        /// With disposing false, as from the finalizer, only the flag is set and managed resources
        /// are left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    try
                    {
                        _operationCancellationSource?.Cancel();
                        _operationCancellationSource?.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Already disposed, ignore
                    }

                    // Disposing the semaphore is why the release calls in the async operations
                    // catch ObjectDisposedException.
                    _operationSemaphore?.Dispose();
                    _disposables?.Dispose();
                    // Setting Model raises a change notification, so bound views see the pack as
                    // removed from this item.
                    Model = null;
                }
                // Set on both paths. Later calls to the command handlers return early.
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization stops the finalizer from running Dispose(false) after a
            // full dispose.
            GC.SuppressFinalize(this);
        }

        // Destructor
        ~CloudPackItem()
        {
            // Runs only when Dispose was not called, and only marks the item as disposed.
            Dispose(false);
        }
        #endregion
    }
}

/*
 * Represents one cloud pack in the node tree and drives its life cycle: adding it to the current
 * sound database (downloading the pack database first when needed), removing it, re-downloading an
 * update, and showing it as a search block. Commands created in the constructor start the work.
 * OnAddRemoveFromDB checks license and role, then either queues the item on the tree's CloudPacks
 * root or calls AddRemoveFromDB directly, which removes when Model is set and adds otherwise. Add,
 * remove and update runs share one semaphore and one cancellation source, so a second run on the
 * same item is turned away, and their view changes are marshalled to the Avalonia UI thread.
 * Callers learn the outcome through an optional completeAction that receives a success flag, a
 * short reason text and a third flag that is true only for the "no eula" result with EULA checks
 * off.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using elvezo.CPM;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Model.Enums;
using elvezo.Model.Interface;
using elvezo.Model.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using Path = System.IO.Path;

namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// A non-null Model marks the pack as present in the current database. That single check picks
    /// removal over addition in AddRemoveFromDB and adds a removal step to the update path.
    /// </summary>
    public class CloudPackItem : ChildItemBase, IChildItemBase, IDisposable
    {
        /// <summary>
        /// Holds the IsShowHide subscription and the action that clears the commands; both are
        /// released by Dispose(true).
        /// </summary>
        private readonly CompositeDisposable _disposables;

        /// <summary>
        /// Allows one add, remove or update run per item at a time; callers wait at most 100 ms for
        /// it and give up when it is held.
        /// </summary>
        private readonly SemaphoreSlim _operationSemaphore;
        /// <summary>
        /// CancelCurrentOperation replaces this source at the start of each run, so tokens captured
        /// by an earlier run's delayed background work get cancelled.
        /// </summary>
        private CancellationTokenSource _operationCancellationSource;
        /// <summary>
        /// Set once by Dispose; the command entry points and AddRemoveFromDB check it so that a
        /// disposed item starts no new work.
        /// </summary>
        private bool _disposed;

        private CloudPack _Model;
        public ICommand AddRemoveCommand { get; set; }
        public ICommand LocalizeCommand { get; set; }
        public ICommand RemoveCommand { get; set; }
        public ICommand UpdateDBCommand { get; set; }
        public ICommand CreateCloudPackFilterBlockCommand { get; }
        /// <summary>
        /// Set from the database after an add, and cleared after a removal, after the update path's
        /// removal and on dispose.
        /// </summary>
        public CloudPack Model
        {
            get => _Model;
            set => this.RaiseAndSetIfChanged(ref _Model, value);
        }

        private bool _IsCPSearchable;
        public bool IsCPSearchable
        {
            get => _IsCPSearchable;
            set => this.RaiseAndSetIfChanged(ref _IsCPSearchable, value);
        }
        /// <summary>
        /// SKU is lowered without a null check in several runs, so it must be set before they
        /// start. "bbc-000", "cpm-000" and "-000" are tested case-insensitively; the "ABS" prefix
        /// and the exact "FREE-000" and "PSE2-000" are tested case-sensitively.
        /// </summary>
        public string SKU { get; set; }
        public string SourceName { get; set; }

        private string _Description;
        public string Description
        {
            get => _Description;
            set => this.RaiseAndSetIfChanged(ref _Description, value);
        }

        private double _DescFontSize;
        public double DescFontSize
        {
            get => _DescFontSize;
            set => this.RaiseAndSetIfChanged(ref _DescFontSize, value);
        }

        /// <summary>
        /// Holds progress text during a run; it is reset to Description when a run ends or
        /// IsShowHide changes.
        /// </summary>
        private string _ProcessingTitle;
        public string ProcessingTitle
        {
            get => _ProcessingTitle;
            set => this.RaiseAndSetIfChanged(ref _ProcessingTitle, value);
        }

        /// <summary>
        /// Passed to the free download on the add path and cleared after a successful add or update
        /// download.
        /// </summary>
        private bool _IsOlder;
        public bool IsOlder
        {
            get => _IsOlder;
            set => this.RaiseAndSetIfChanged(ref _IsOlder, value);
        }

        /// <summary>
        /// Compared as text: exactly "Free" selects the free download route and the EULA check,
        /// while "0" or an empty value marks a free pack in IsFreePack and the tooltip.
        /// </summary>
        public string Price { get; set; }
        public string Tag { get; set; }
        public string Company { get; set; }
        public string LibraryTitle { get; set; }
        public string LibraryName { get; set; }
        public string DownloadPath { get; set; }
        public string PurchasedDate { get; set; }
        public string VendorEmail { get; set; }

        private string _ImgUrl;
        public string ImgUrl
        {
            get => _ImgUrl;
            set => this.RaiseAndSetIfChanged(ref _ImgUrl, value);
        }

        /// <summary>
        /// True only for an item not yet added whose price is null, empty or "0". For example,
        /// Price "0" with Model null gives true, but Price "Free" gives false because it is not one
        /// of those values.
        /// </summary>
        public bool IsFreePack => (Price == null || Price.Length == 0 || Price == "0") && Model == null;

        private bool _IsProcessing;
        public bool IsProcessing
        {
            get => _IsProcessing;
            set
            {
                // Every change is mirrored to the app-wide flag, so with several items processing,
                // the last item to set it decides the global value.
                this.RaiseAndSetIfChanged(ref _IsProcessing, value);
                MainWindowViewModel.Instance.IsCloudPackProcessing = value;
            }
        }

        private bool _IsEnabled;
        public bool IsEnabled
        {
            get => _IsEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsEnabled, value);
        }

        private bool _IsVisibleRemove;
        public bool IsVisibleRemove
        {
            get => _IsVisibleRemove;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleRemove, value);
        }
        /// <summary>
        /// The defaults leave the item searchable and enabled, with empty texts and a description
        /// font size of 10.
        /// </summary>
        public CloudPackItem()
        {
            _disposables = new CompositeDisposable();
            _operationSemaphore = new SemaphoreSlim(1, 1);

            IsCPSearchable = true;
            Description = "";
            DescFontSize = 10;
            ProcessingTitle = "";
            ImgUrl = "";
            IsEnabled = true;

            // Created up front so the first run has a source to cancel and replace.
            _operationCancellationSource = new CancellationTokenSource();

            AddRemoveCommand = ReactiveCommand.Create(OnAddRemoveFromDB);
            LocalizeCommand = ReactiveCommand.Create(OnLocalize);
            RemoveCommand = ReactiveCommand.Create(OnRemove);
            UpdateDBCommand = ReactiveCommand.Create(OnUpdateDB);
            CreateCloudPackFilterBlockCommand = ReactiveCommand.Create(PutIntoSearchBlock);

            // Each change of IsShowHide resets ProcessingTitle to Description.
            var disposable = this.WhenAnyValue(x => x.IsShowHide)
                .Subscribe(isVisible =>
                {
                    ProcessingTitle = isVisible ? Description : Description;
                });

            _disposables.Add(disposable);

            // On dispose, the four settable commands are nulled; CreateCloudPackFilterBlockCommand
            // has no setter and keeps its command.
            this._disposables.Add(Disposable.Create(() =>
            {
                AddRemoveCommand = null;
                LocalizeCommand = null;
                RemoveCommand = null;
                UpdateDBCommand = null;
            }));
        }
        /// <summary>
        /// Makes the item visible, then adds one CloudPack search block keyed by Title. An existing
        /// block with the same Title and type prevents a duplicate.
        /// </summary>
        public override void PutIntoSearchBlock()
        {
            if (IsShowHide == false) IsShowHide = true;

            if (SearchBarViewModel.Instance.SearchBlocks.Where(x => x.Field == Title && x.Type == PeekItemType.CloudPack).FirstOrDefault() is not null) return;

            SearchBarViewModel.Instance.SearchBlocks.Add(new SearchBlockViewModel(Id, Title, "", "", PeekItemType.CloudPack) { });
        }
        /// <summary>
        /// Membership is decided by matching Id against the root's queued items. Without a tree
        /// instance or CloudPacks root, the result is false.
        /// </summary>
        public bool IsQueued()
        {
            var cloudPacks = NodeTreeViewModel.Instance?.CloudPacks;
            return cloudPacks?.GetQueuedItems().Any(item => item.Id == this.Id) == true;
        }

        /// <summary>
        /// Returns this item's zero-based index in the queue by Id, e.g. 0 when it is next in line,
        /// or -1 when it is not queued or no root exists.
        /// </summary>
        public int GetQueuePosition()
        {
            var cloudPacks = NodeTreeViewModel.Instance?.CloudPacks;
            if (cloudPacks != null)
            {
                var queuedItems = cloudPacks.GetQueuedItems();
                for (int i = 0; i < queuedItems.Count; i++)
                {
                    if (queuedItems[i].Id == this.Id)
                        return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Re-downloads the pack database: a pack that is present is removed first, then the newer
        /// database is fetched. It is not added back here; the user is told to reactivate it.
        /// </summary>
        private async void OnUpdateDB()
        {
            if (_disposed) return;

            // The action is dropped at once while the main view model reports database work.
            if (MainWindowViewModel.Instance.IsDBProcessing(true))
                return;

            // A run already holding the semaphore for this item, whether add, remove or update,
            // makes this call log a warning and return after 100 ms.
            if (!await _operationSemaphore.WaitAsync(TimeSpan.FromMilliseconds(100)))
            {
                Utils.LogWrite(LogEventType.Warning, $"Update operation already in progress for {Title}");
                return;
            }

            try
            {
                // Cancels tokens held by earlier runs' delayed work, then installs the source this
                // run will use.
                CancelCurrentOperation();

                // Case-insensitive SKU test; a match makes the removal step also run a vacuum
                // behind a wait dialog.
                bool isBBC = SKU.ToLower().Contains("bbc-000");

                var dbProvider = ((App)App.Current)?.GetDBProvider();
                if (dbProvider == null)
                {
                    Utils.LogWrite(LogEventType.Error, "Database provider not available");
                    return;
                }
                // Set before the background run starts; the finally block clears it on the UI
                // thread whatever the outcome.
                IsProcessing = true;
                // The token is checked only before the work starts. If it is already cancelled,
                // the OperationCanceledException branch logs it.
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
                // Marshalled to the UI thread because ConfigureAwait(false) may leave this
                // continuation on a pool thread.
                await Dispatcher.UIThread.InvokeAsync(() => IsProcessing = false);
                // Release is guarded because Dispose may have disposed the semaphore while the run
                // was awaiting.
                try { _operationSemaphore.Release(); } catch (ObjectDisposedException) { }
            }
        }
        /// <summary>
        /// Runs on a pool thread, so changes meant for the view go through the UI dispatcher.
        /// </summary>
        private async Task HandleUpdateOperationAsync(IDBProvider dbProvider, bool isBBC)
        {
            // Reads the source that OnUpdateDB has just replaced, so this is the token that
            // started the task.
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
                    // Id must parse as a long. A parse or removal failure is only logged, and the
                    // update still goes on to the download.
                    await dbProvider.RemoveCPDBFromCurrentDB(long.Parse(Id));
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Error removing CloudPack: {ex.Message}");
                }

                if (isBBC)
                {
                    // A cancellation here throws OperationCanceledException, which ends the
                    // update; OnUpdateDB logs it as cancelled.
                    await Task.Delay(500, cancellationToken);

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        MainWindowViewModel.Instance.ShowWaitDialog("Shrinking Database...", "Please wait...", false);
                    });

                    try
                    {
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
                    }
                    finally
                    {
                        // Hides the wait dialog even when the vacuum throws.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            MainWindowViewModel.Instance.HideWaitDialog();
                        });
                    }
                }
                // After removal, the item is collapsed and marked absent by clearing Model.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsShowHide = false;
                    Model = null;
                    IsVisibleRemove = false;
                    MainWindowViewModel.Instance.IsAddingCloudPack = false;
                });
                // Fire-and-forget: the results table is cleared about 100 ms later on the UI
                // thread, and a cancelled token skips the clear.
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
            // Turns the callback-style download into an awaitable result; the path handed to the
            // callback becomes fullDbPath.
            var downloadTcs = new TaskCompletionSource<string>();
            try
            {
                await Task.Run(() =>
                {
                    // Passes true for the argument that the add path fills from IsOlder.
                    CPManager.DownloadNewFreeDB(
                        LicenseWindowViewModel.Instance.GetServerName(),
                        LicenseWindowViewModel.Instance.LoginId,
                        SKU,
                        PurchasedDate,
                        true,
                        (string fullPath) =>
                        {
                            downloadTcs.TrySetResult(fullPath);
                        });
                }, cancellationToken);

                // Continues only once the download callback has supplied a path.
                var fullDbPath = await downloadTcs.Task.ConfigureAwait(false);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Success is judged only by the file existing. Model is null at this point in
                    // either case, and IsOlder is cleared.
                    if (File.Exists(fullDbPath))
                    {
                        IsShowHide = false;
                        IsProcessing = false;
                        ProcessingTitle = Description;
                        IsOlder = false;

                        Utils.ShowInfoMessage(LogEventType.Success, "CloudPack Updated:",
                            "The Updated CP Database was just Downloaded.\r\nReactivate it now to add the updated SFX to your DB.",
                            10000, false);
                    }
                    else
                    {
                        IsShowHide = false;

                        IsProcessing = false;
                        ProcessingTitle = Description;
                        Utils.ShowInfoMessage(LogEventType.Error, "Problem Downloading CloudPack:",
                            "Try again in a few minutes.", 0, false);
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
                    Utils.ShowInfoMessage(LogEventType.Error, "Problem Downloading CloudPack:",
                        "Try again in a few minutes.", 0, false);
                });
            }
        }
        /// <summary>
        /// Asks for confirmation, then calls AddRemoveFromDB directly and bypasses the queue. That
        /// call removes only when Model is set; otherwise it adds.
        /// </summary>
        private async void OnRemove()
        {
            if (_disposed) return;

            if (MainWindowViewModel.Instance.IsDBProcessing(true))
                return;

            var retVal = await Utils.ShowQuestion($"CloudPack '{Title}' Remove:",
                "Are you sure you want to permanently remove this cloudpack?", false);
            // Any answer other than the primary button cancels the removal.
            if (retVal != ContentDialogResult.Primary) return;

            AddRemoveFromDB(null, true);
        }

        /// <summary>
        /// SKUs containing "-000" in any case are refused with an error. All others only get a
        /// notice, and no work is done.
        /// </summary>
        private void OnLocalize()
        {
            if (SKU.ToLower().Contains("-000"))
            {
                Utils.ShowInfoMessage(LogEventType.Error, "Localize FREE CloudPack:",
                    "Sorry, Free CloudPacks are not allowed to be Localized.", 2000, false);
                return;
            }

            Utils.ShowInfoMessage(LogEventType.Warning, "Localize CloudPack:",
                @"This feature is not working just yet.  Hang Tight!   ;-)",
                2000, false);
        }
        /// <summary>
        /// Uses the first matching case in this order: Price "Free"; not added with Price not "0";
        /// not added with Price "0"; added with no purchase date; added with a date. For example,
        /// Model null and Price "4.99" gives vendor, purchase date and description.
        /// </summary>
        public void RefreshToolTip()
        {
            ToolTip = Price == "Free" ? $"Vendor: {Company}\n\rDescription: {Description}\n\rDate Added: {PurchasedDate}\n\rFree CloudPack" :
                Model == null && Price != "0" ? $"Vendor: {Company}\n\rPurchased Date: {PurchasedDate}\n\rDescription: {Description}" :
                Model == null && Price == "0" ? $"Vendor: {Company}\n\rDescription: {Description}\n\rFree CloudPack" :
                PurchasedDate == null || PurchasedDate.Length == 0 ? $"Vendor: {Company}" :
                $"Vendor: {Company}\n\rPurchased Date: {PurchasedDate}";
        }
        /// <summary>
        /// Entry point for the add/remove command: checks license and role, then queues the item or
        /// processes it directly.
        /// </summary>
        private void OnAddRemoveFromDB()
        {
            if (_disposed) return;
            // Nothing happens without an activated license.
            if (LicenseWindowViewModel.Instance.ActivatedLicense == null) return;

            // Check if user's role allows adding CloudPacks
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.AddCloudPack))
            {
                var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.AddCloudPack);
                Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied", message);
                return;
            }

            var license = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();
            if (license != null)
            {
                // An ended maintenance period blocks only adding; a pack already present (Model
                // set) may still be removed.
                var mayEnded = license.IsMaintenaceEnded();
                if (mayEnded && Model == null)
                {
                    // Free licenses are offered an upgrade and other licenses an extension; both
                    // cases stop here.
                    if (license is FreeLicense)
                    {
                        Utils.ShowInfoMessageWithAction(LogEventType.Warning, "CloudPack Streaming Ended:",
                            "Sorry... Your Days of Streaming FREE CloudPacks has ended. 'Upgrade' to a premium version to continue using them.",
                            "Unlock elvezo Premium", false, 0, true, postAction: () =>
                            {
                                Utils.OpenUrl("https://vendor.example/unlock/");
                            });
                        return;
                    }

                    Utils.ShowInfoMessageWithAction(LogEventType.Warning, "CloudPack Streaming Ended:",
                        "Sorry... FREE CloudPack Streaming requires an active maintenance period.  'Extend' it now to continue using them.",
                        "Extend License Now!", false, 0, true, postAction: () =>
                        {
                            Utils.OpenUrl("https://vendor.example/my-account/my-licenses/");
                        });
                    return;
                }
            }

            // With a CloudPacks root, the item is queued and the root runs it later; this method
            // only marks the item as waiting.
            var cloudPacks = NodeTreeViewModel.Instance?.CloudPacks;
            if (cloudPacks != null)
            {
                // An item that is already queued is not queued a second time.
                if (IsQueued())
                {
                    Utils.LogWrite(LogEventType.Warning,
                        $"CloudPack '{Title}' is already queued for processing. Please wait for queue to process it.");
                    return;
                }

                Utils.LogWrite(LogEventType.Information, $"Queueing CloudPack '{Title}' for add/remove operation");

                cloudPacks.EnqueueCloudPackItem(this);
                IsProcessing = true;
                IsShowHide = true;
                ProcessingTitle = "Please wait...";
            }
            else
            {
                // Without a root, the work starts at once with EULA checks on and no completion
                // callback.
                Utils.LogWrite(LogEventType.Warning, "CloudPackRoot not found, processing directly");
                AddRemoveFromDB(null, true);
            }
        }
        /// <summary>
        /// Performs one add or remove run. A run that opens the EULA dialog returns without calling
        /// completeAction; the dialog path calls it later, either directly or through a fresh run.
        /// </summary>
        public async void AddRemoveFromDB(Action<bool, string, bool> completeAction = null, bool isCheckEULA = true)
        {
            if (_disposed)
            {
                completeAction?.Invoke(false, "disposed", false);
                return;
            }

            // Uses the same 100 ms wait as OnUpdateDB; a busy item reports "busy" instead of
            // waiting its turn.
            if (!await _operationSemaphore.WaitAsync(TimeSpan.FromMilliseconds(100)))
            {
                Utils.LogWrite(LogEventType.Warning, $"Operation already in progress for {Title}");
                completeAction?.Invoke(false, "busy", false);
                return;
            }

            Utils.DeepLogWrite("CloudPack Adding/Removing:");
            // Integer division gives whole megabytes, e.g. 5,767,168 bytes logs as 5 MB.
            Utils.DeepLogWrite($"Memory before processing: {GC.GetTotalMemory(false) / 1024 / 1024} MB");

            try
            {
                CancelCurrentOperation();

                var cancellationToken = _operationCancellationSource?.Token ?? CancellationToken.None;
                // Sound playback is paused before the database changes.
                MainWindowViewModel.Instance.soundPlayer.Pause();
                var dbProvider = ((App)App.Current)?.GetDBProvider();

                if (dbProvider == null)
                {
                    completeAction?.Invoke(false, "provider is null", false);
                    return;
                }

                // A SKU containing "cpm-000" in any case is never added or removed. It only
                // triggers a marketplace permission check and reports failure.
                if (SKU.ToLower().Contains("cpm-000"))
                {
                    NodeTreeViewModel.Instance.CommonTreeViewModel.CheckPermissionForCloudPackMarketPlace();
                    completeAction?.Invoke(false, "cpm-000", false);
                    return;
                }

                // Cleared again in the finally block on the UI thread, whatever the outcome.
                MainWindowViewModel.Instance.IsAddingCloudPack = true;

                bool isBBC = SKU.ToLower().Contains("bbc-000");

                // If the token is already cancelled, the task never starts and the
                // OperationCanceledException branch reports "cancelled".
                await Task.Run(async () =>
                {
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
                // Runs for every outcome, including the early returns inside try, so the global
                // flags are reset and the empty-database check repeats.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    MainWindowViewModel.Instance.IsAddingCloudPack = false;
                    IsProcessing = false;
                    MainWindowViewModel.Instance.CheckIsEmptyDB();
                });

                try { _operationSemaphore.Release(); } catch (ObjectDisposedException) { }
            }
        }
        /// <summary>
        /// Removes the pack with retries, runs a vacuum for matching SKUs, then clears Model. A
        /// removal that keeps failing reports "remove failed".
        /// </summary>
        private async Task HandleRemoveOperationAsync(IDBProvider dbProvider, bool isBBC, Action<bool, string, bool> completeAction, CancellationToken cancellationToken)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsProcessing = true;
                ProcessingTitle = "Removing...";
            });
            await Task.Delay(100, cancellationToken);

            bool removeResult = false;

            // Makes at most four attempts with 500 ms between them. Each failure while retryCount
            // is below 3 waits and increments it, so after the fourth failure retryCount is 3 and
            // the loop ends.
            int retryCount = 0;
            do
            {
                // Cancellation is checked before each attempt, not during one.
                cancellationToken.ThrowIfCancellationRequested();

                // Id must parse as a long; a FormatException reaches the general catch in
                // AddRemoveFromDB and is reported as an error.
                removeResult = await dbProvider.RemoveCPDBFromCurrentDB(long.Parse(Id));
                if (!removeResult && retryCount < 3)
                {
                    await Task.Delay(500, cancellationToken);
                    retryCount++;
                }
            } while (!removeResult && retryCount < 3);
            if (!removeResult)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsProcessing = false;
                    ProcessingTitle = Description;
                });
                completeAction?.Invoke(false, "remove failed", false);
                return;
            }
            if (isBBC)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    MainWindowViewModel.Instance.ShowWaitDialog("Shrinking Database...", "Please wait...", false);
                });

                // Unlike the update path, a vacuum failure is not caught here; it propagates to
                // AddRemoveFromDB and is reported as an error once the dialog is hidden.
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

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsProcessing = false;
                IsShowHide = false;

                // Clearing Model marks the pack absent, so the next AddRemoveFromDB run takes the
                // add path.
                Model = null;

                IsVisibleRemove = false;
                ProcessingTitle = Description;

                // Started from inside the UI callback; the empty-database check runs about 50 ms
                // later unless the token is cancelled.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(50, cancellationToken);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        MainWindowViewModel.Instance.CheckIsEmptyDB();
                    });
                });
            });
            _ = Task.Run(async () =>
            {
                await Task.Delay(100, cancellationToken);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ResultsViewModel.Instance.SoundTable.Clear();
                });
            }).ConfigureAwait(false);

            // Reported as soon as the state is updated, while the delayed table clear and database
            // check may still be pending.
            completeAction?.Invoke(true, "removed", false);
        }

        /// <summary>
        /// Free packs other than the exact SKUs "FREE-000" and "PSE2-000" need EULA agreement
        /// first; after that, Price picks the paid or free download route.
        /// </summary>
        private async Task HandleAddOperationAsync(IDBProvider dbProvider, bool isBBC, Action<bool, string, bool> completeAction, bool isCheckEULA, CancellationToken cancellationToken)
        {
            if (Price == "Free" && SKU != "FREE-000" && SKU != "PSE2-000")
            {
                if (!Utils.IsAgreeOnEULA(SKU, LicenseWindowViewModel.Instance.LoginId, !isCheckEULA))
                {
                    // With EULA checks turned off by the caller, no dialog is shown. This "no
                    // eula" result is the only one that sets the third flag to true.
                    if (!isCheckEULA)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => IsProcessing = false);
                        completeAction?.Invoke(false, "no eula", true);
                        return;
                    }

                    // The dialog starts on the UI thread without being awaited, so this run ends
                    // and releases the semaphore. After agreement, HandleEULADialogAsync calls
                    // AddRemoveFromDB again as a new run.
                    _ = Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await HandleEULADialogAsync(isBBC, completeAction, isCheckEULA);
                    });
                    return;
                }

                // Downloads the EULA text file in the background when it is missing. Its name is
                // the SKU part before the first '-', e.g. "ABC-12" looks for "ABC.rtf". Errors are
                // only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        string sku_prefix = SKU.Split('-')[0];
                        if (!File.Exists(Path.Combine(Utils.GetAppCPMUserEULAPath(LicenseWindowViewModel.Instance.LoginId), $"{sku_prefix}.rtf")))
                            CPM.CPManager.DownloadEULA(sku_prefix, LicenseWindowViewModel.Instance.GetServerName(), LicenseWindowViewModel.Instance.LoginId);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error downloading EULA: {ex.Message}");
                    }
                }, cancellationToken).ConfigureAwait(false);
            }

            // Any Price other than exactly "Free", including null or "0", takes the paid route.
            if (Price != "Free")
            {
                await HandlePaidCloudPackOperationAsync(dbProvider,completeAction, cancellationToken);
            }
            else if (Price == "Free")
            {
                await HandleFreeCloudPackOperationAsync(dbProvider, completeAction, cancellationToken);
            }
        }
        /// <summary>
        /// Shows the EULA view and awaits its close action; the agreement flag read at close
        /// decides whether the add is retried.
        /// </summary>
        private async Task HandleEULADialogAsync(bool isBBC, Action<bool, string, bool> completeAction, bool isCheckEULA)
        {
            var eulaCompletionSource = new TaskCompletionSource<bool>();

            EULAView.Instance.SKU = SKU;
            // Completes the awaited task with the agreement state when the view closes;
            // TrySetResult makes any later close a no-op.
            EULAView.Instance.CloseAction = () =>
            {
                var agreed = EULAWindowViewModel.Instance.IsAgree;
                eulaCompletionSource.TrySetResult(agreed);
            };
            EULAWindowViewModel.Instance.IsBBC = isBBC;
            EULAWindowViewModel.Instance.VendorEmail = VendorEmail;
            EULAWindowViewModel.Instance.SetEULAText(Company, LicenseWindowViewModel.Instance.UserEmail, EULAWindowViewModel.Instance.VendorEmail);

            MainWindowViewModel.Instance.IsVisibleEULAView = true;
            EULAView.Instance.EULAWindow_Opened();

            try
            {
                var agreed = await eulaCompletionSource.Task;
                if (!agreed)
                {
                    IsProcessing = false;
                    completeAction?.Invoke(false, "no eula", false);
                    return;
                }

                IsProcessing = false;
                // IsProcessing is cleared first; the new run sets it again when it reaches either
                // download route.
                AddRemoveFromDB(completeAction, isCheckEULA);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error in EULA dialog: {ex.Message}");
                IsProcessing = false;
                completeAction?.Invoke(false, "eula error", false);
            }
        }

        /// <summary>
        /// Uses a cached database file when one exists, otherwise downloads it, then adds it to the
        /// current database.
        /// </summary>
        private async Task HandlePaidCloudPackOperationAsync(IDBProvider dbProvider, Action<bool, string, bool> completeAction, CancellationToken cancellationToken)
        {
            var tempPath = Utils.GetAppCPMUserDBPath(LicenseWindowViewModel.Instance.LoginId);
            var secSKU = Encryption.Encrypt(SKU, LicenseWindowViewModel.Instance.LoginId, false);
            var serverName = LicenseWindowViewModel.Instance.GetServerName();

            // Characters invalid in file names are replaced by '_' in the encrypted SKU, e.g.
            // "ab/c" becomes "ab_c", before ".db" is appended.
            secSKU = string.Join("_", secSKU.Split(Path.GetInvalidFileNameChars()));
            var fullPath = Path.Combine(tempPath, secSKU + ".db");

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsProcessing = true;
                IsShowHide = true;
            });

            // An existing file skips the download and is added straight away.
            if (!File.Exists(fullPath))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ProcessingTitle = "Downloading Database...";
                });

                var downloadTcs = new TaskCompletionSource<string>();
                try
                {
                    // The callback completes downloadTcs; the path it supplies is checked for
                    // emptiness and existence below.
                    CPManager.DownloadDB(serverName, LicenseWindowViewModel.Instance.LoginId, SKU, (string fullDbPath) =>
                    {
                        downloadTcs.TrySetResult(fullDbPath);
                    });

                    var fullDbPath = await downloadTcs.Task.ConfigureAwait(false);

                    // A null, empty or missing path counts as a download error.
                    if (!string.IsNullOrEmpty(fullDbPath) && File.Exists(fullDbPath))
                    {
                        await ProcessAddedCloudPackAsync(dbProvider, fullDbPath, serverName, completeAction);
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
        /// No download is tried without a login id; completeAction then reports failure.
        /// </summary>
        private async Task HandleFreeCloudPackOperationAsync(IDBProvider dbProvider, Action<bool, string, bool> completeAction, CancellationToken cancellationToken)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsProcessing = true;
            });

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
                    // Passes IsOlder, while the update path always passes true for this argument.
                    CPManager.DownloadNewFreeDB(
                        LicenseWindowViewModel.Instance.GetServerName(),
                        LicenseWindowViewModel.Instance.LoginId,
                        SKU,
                        PurchasedDate,
                        IsOlder,
                        (string fullPath) =>
                        {
                            downloadTcs.TrySetResult(fullPath);
                        });

                    var dlPath = await downloadTcs.Task.ConfigureAwait(false);
                    var serverName = LicenseWindowViewModel.Instance.GetServerName();

                    // Only the file's existence is checked. A null path makes File.Exists return
                    // false, so it counts as a failed download.
                    if (File.Exists(dlPath))
                    {
                        await ProcessAddedCloudPackAsync(dbProvider, dlPath, serverName, completeAction);
                    }
                    else
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            IsShowHide = false;

                            IsProcessing = false;
                            ProcessingTitle = Description;
                            Utils.ShowInfoMessage(LogEventType.Error, "Problem Downloading CloudPack:",
                                "Try again in a few minutes.", 0, false);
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
                        Utils.ShowInfoMessage(LogEventType.Error, "Problem Downloading CloudPack:",
                            "Try again in a few minutes.", 0, false);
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
        /// Adds the downloaded database to the current one on a pool thread, updates the item on
        /// the UI thread, then loads Model in the background.
        /// </summary>
        private async Task ProcessAddedCloudPackAsync(IDBProvider dbProvider, string fullPath, string serverName, Action<bool, string, bool> completeAction)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ProcessingTitle = "Adding...";
            });

            try
            {
                // Move database operations to background thread
                var idCloudPack = await Task.Run(async () =>
                {
                    // Title, SKU, DownloadPath, Company, PurchasedDate and Description are passed
                    // as the pack's metadata, together with the login id.
                    return await dbProvider.AddCPDBToCurrentDB(fullPath, serverName, this.Title,
                        this.SKU, this.DownloadPath, this.Company, this.PurchasedDate, this.Description, "",
                         LicenseWindowViewModel.Instance.LoginId);
                }).ConfigureAwait(false);

                await Task.Delay(500);

                // Update UI on main thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // A non-positive id leaves Id unchanged, yet the item is still shown as added.
                    if (idCloudPack > 0)
                    {
                        Id = idCloudPack.ToString();
                    }

                    IsShowHide = true;
                    IsProcessing = false;
                    IsOlder = false;
                    ProcessingTitle = Description;
                    // Only SKUs starting with "ABS" (case-sensitive) get the remove button.
                    if (SKU.StartsWith("ABS")) IsVisibleRemove = true;

                    // Model is loaded afterwards, so until it arrives the item still reads as not
                    // added, both in IsFreePack and in the add/remove choice.
                    _ = Task.Run(async () =>
                    {
                        try
                        {

                            var provider = ((App)App.Current)?.GetDBProvider();
                            if (provider != null)
                            {
                                var model = await provider.OnGetCloudPackAsync(idCloudPack);
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    this.Model = model;
                                });
                            }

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

                // Success is reported before the deferred Model load finishes.
                completeAction?.Invoke(true, "added", false);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error processing added CloudPack: {ex.Message}");
                await HandleDownloadErrorAsync(completeAction);
            }
        }
        /// <summary>
        /// Resets the item to its idle, collapsed state, warns the user and reports "downloading
        /// error"; the empty-database check follows about 50 ms later.
        /// </summary>
        private async Task HandleDownloadErrorAsync(Action<bool, string, bool> completeAction)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ProcessingTitle = Description;
                IsProcessing = false;
                IsShowHide = false;
                IsVisibleRemove = false;

                Utils.ShowInfoMessage(LogEventType.Warning, $"'{Title}' Download Error: ", "Retry downloading this CloudPack again later.", 0, false);
            });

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
        /// <summary>
        /// Cancels and disposes the current source, then installs a fresh one. If the old source
        /// was already disposed, Cancel throws and the catch still installs a fresh source.
        /// </summary>
        private void CancelCurrentOperation()
        {
            try
            {
                _operationCancellationSource?.Cancel();
                _operationCancellationSource?.Dispose();
                _operationCancellationSource = new CancellationTokenSource();
            }
            catch (ObjectDisposedException)
            {
                _operationCancellationSource = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// Managed resources are released only when disposing is true; a finalizer call just marks
        /// the item disposed.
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
                    catch (ObjectDisposedException) { }

                    // A run that is still awaiting may then hit the disposed semaphore on Release,
                    // which is why those Release calls catch ObjectDisposedException.
                    _operationSemaphore?.Dispose();
                    _disposables?.Dispose();
                    // Cleared through the property setter, so the change notification still fires.
                    Model = null;
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Passes false, so the finalizer touches no managed objects.
        /// </summary>
        ~CloudPackItem()
        {
            Dispose(false);
        }
    }
}

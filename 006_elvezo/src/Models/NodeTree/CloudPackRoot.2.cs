using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using DynamicData;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using ReactiveUI;

using elvezo.Model.Interface;
using elvezo.Models.Options;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.ViewModels.Documents;

using elvezo.Helper;
using elvezo.Model;
using elvezo.Services;
using elvezo.Views.Documents;
using elvezo.Views.Options;

//NOTE has to have constructors with zero arguments for Serializable
namespace elvezo.Models.NodeTree
{
    // <summary>
    // Represents a specialized node in the hierarchy for CloudPacks with additional context menu commands and state management.
    // </summary>
    public class CloudPackRoot : ParentItemBase, ICloudPackRootItem
    {
        public List<CloudPackItem> AutoAddItems = new List<CloudPackItem>();
        public List<CloudPackItem> BackItems = new List<CloudPackItem>();
        private Queue<CloudPackItem> _cloudPackQueue = new Queue<CloudPackItem>();
        private readonly object _queueLock = new object();
        private bool _isProcessingQueue = false;
        private Action _batchCompletionAction = null;
        private int _batchTotalItems = 0;
        private int _batchProcessedItems = 0;
        private int _batchNoAgreeEULA = 0;
        
        public ICommand ActivateAllCommand { get; }
        public ICommand DeactivateAllCommand { get; }
        public ICommand GoToOptionCommand { get; }
        public ICommand OpenInfoPanelCommand { get; }

        private bool _IsExpired = false;
        public bool IsExpired
        {
            get => _IsExpired;
            set => this.RaiseAndSetIfChanged(ref _IsExpired, value);
        }

        public bool IsExcludeSearch
        {
            get => elvezoOptions.Instance.CPMOption.IsExcludeSearch;
            set
            {
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.CPMOption.IsExcludeSearch, value);
                MessageBus.Current.SendMessage(new CPMOptionChangedMessage());

                if (value)
                {
                    Children.Clear();
                    InfoText = "Excluded from Searches";
                }
                else
                {
                    InfoText = "";
                    Children.AddRange(BackItems);
                }

                IsVisibleInfoText = value;
                
                if (value)
                    ResultsViewModel.Instance.RemoveCloudPacksFromResult();
            }
        }

        private bool _IsVisibleInfoText = false;
        public bool IsVisibleInfoText
        {
            get => _IsVisibleInfoText;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleInfoText, value);
        }

        private string _InfoText = "";
        public string InfoText
        {
            get => _InfoText;
            set => this.RaiseAndSetIfChanged(ref _InfoText, value);
        }

        public CloudPackRoot()
        {
            Id = "ICloudPackRootItem";
            Title = "ICloudPackRootItem";

            ActivateAllCommand = ReactiveCommand.Create(() => OnActiveAllCloudPacks());
            DeactivateAllCommand = ReactiveCommand.Create(() => OnDeactivateAllCloudPacks());
            GoToOptionCommand = ReactiveCommand.Create(() => OnGoToOptionTab());
            OpenInfoPanelCommand = ReactiveCommand.Create(() => OnOpenInfoPanel());
            RemoveNodeCommand = ReactiveCommand.Create(() => NodeTreeViewModel.Instance.HideNodeTreeItem("CloudPacks"));

            MessageBus.Current.Listen<CPMOptionChangedMessage>()
                .Subscribe(_ => this.RaisePropertyChanged(nameof(IsExcludeSearch)));
        }

        public void OnExcludeSearch()
        {
            IsExcludeSearch = !IsExcludeSearch;
        }

        // <summary>
        // Adds a CloudPackItem to the processing queue without blocking.
        // </summary>
        // <param name="item">The CloudPackItem to queue</param>
        public void EnqueueCloudPackItem(CloudPackItem item)
        {
            if (item == null) return;

            lock (_queueLock)
            {
                // Check for duplicates before adding
                var existingItems = _cloudPackQueue.ToList();
                var isDuplicate = existingItems.Any(queuedItem => queuedItem.Id == item.Id);
                
                if (isDuplicate)
                {
                    Utils.LogWrite(LogEventType.Warning, $"CloudPackItem '{item.Title}' is already in queue. Skipping duplicate.");
                    return;
                }

                _cloudPackQueue.Enqueue(item);
                Utils.LogWrite(LogEventType.Debug, $"CloudPackItem '{item.Title}' added to queue. Queue count: {_cloudPackQueue.Count}");
            }

            // Trigger queue processing if not already running
            OnCloudPackItemQueued(item);
        }

        // <summary>
        // Removes and returns the next CloudPackItem from the queue.
        // </summary>
        // <returns>The next CloudPackItem or null if queue is empty</returns>
        public CloudPackItem DequeueCloudPackItem()
        {
            lock (_queueLock)
            {
                if (_cloudPackQueue.Count > 0)
                {
                    var item = _cloudPackQueue.Dequeue();
                    Utils.LogWrite(LogEventType.Debug, $"CloudPackItem '{item.Title}' dequeued. Remaining in queue: {_cloudPackQueue.Count}");
                    return item;
                }
            }
            return null;
        }

        // <summary>
        // Gets the current count of items in the processing queue.
        // </summary>
        public int QueueCount
        {
            get
            {
                lock (_queueLock)
                {
                    return _cloudPackQueue.Count;
                }
            }
        }

        // <summary>
        // Gets whether the queue is currently being processed.
        // </summary>
        public bool IsProcessingQueue
        {
            get
            {
                lock (_queueLock)
                {
                    return _isProcessingQueue;
                }
            }
        }

        // <summary>
        // Clears all pending items from the processing queue.
        // Any currently processing item will complete normally but no new items will be processed.
        // </summary>
        public void ClearQueue()
        {
            lock (_queueLock)
            {
                var clearedCount = _cloudPackQueue.Count;
                _cloudPackQueue.Clear();
                
                // Clear batch tracking - any current item will complete but no new items will be processed
                _batchCompletionAction = null;
                _batchTotalItems = 0;
                _batchProcessedItems = 0;
                _batchNoAgreeEULA = 0;
                
                Utils.LogWrite(LogEventType.Debug, $"CloudPack queue cleared. {clearedCount} items removed. Current item will complete normally.");
            }
        }

        // <summary>
        // Clears the queue so that processing stops after the current item.
        // </summary>
        public void StopQueueProcessing()
        {
            lock (_queueLock)
            {
                var clearedCount = _cloudPackQueue.Count;
                _cloudPackQueue.Clear();
                
                // Note: We don't set _isProcessingQueue = false immediately here because
                // any currently processing item should complete its current operation
                // and then the queue will be naturally empty
                
                Utils.LogWrite(LogEventType.Debug, $"CloudPack queue processing will stop after current item. {clearedCount} pending items removed.");
            }
        }

        // <summary>
        // Gets the next item in the queue without removing it.
        // </summary>
        // <returns>The next CloudPackItem or null if queue is empty</returns>
        public CloudPackItem PeekNextItem()
        {
            lock (_queueLock)
            {
                return _cloudPackQueue.Count > 0 ? _cloudPackQueue.Peek() : null;
            }
        }

        // <summary>
        // Gets all items currently in the queue without removing them.
        // </summary>
        // <returns>List of all queued CloudPackItems</returns>
        public List<CloudPackItem> GetQueuedItems()
        {
            lock (_queueLock)
            {
                return _cloudPackQueue.ToList();
            }
        }

        // <summary>
        // Starts sequential processing when an item is added to the internal queue.
        // </summary>
        private void OnCloudPackItemQueued(CloudPackItem item)
        {
            Utils.DeepLogWrite($"CloudPack queued: {item.Title} (SKU: {item.SKU}), Queue count: {QueueCount}");
            
            // Check if we should start sequential processing
            lock (_queueLock)
            {
                if (!_isProcessingQueue)
                {
                    _isProcessingQueue = true;
                    Utils.LogWrite(LogEventType.Debug, $"Starting sequential CloudPack queue processing");
                    
                    // Start processing on the main thread
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () => ProcessNextInQueue());
                }
                else
                {
                    Utils.DeepLogWrite($"Queue processing already in progress, '{item.Title}' will be processed when previous items complete");
                }
            }
        }
        
        // <summary>
        // Processes the next CloudPackItem in the queue, one at a time to prevent database conflicts.
        // </summary>
        private void ProcessNextInQueue()
        {
            CloudPackItem nextItem = null;
            
            // Get next item from queue
            lock (_queueLock)
            {
                if (_cloudPackQueue.Count > 0)
                {
                    nextItem = _cloudPackQueue.Dequeue();
                    Utils.LogWrite(LogEventType.Debug, $"Processing CloudPack: '{nextItem.Title}', Remaining in queue: {_cloudPackQueue.Count}");
                }
                else
                {
                    // No more items to process
                    _isProcessingQueue = false;
                    Utils.LogWrite(LogEventType.Debug, $"CloudPack queue processing completed - no more items");
                    
                    // Call completion action if we have one (this means batch is complete)
                    if (_batchCompletionAction != null)
                    {
                        var completionAction = _batchCompletionAction;
                        var noAgreeEULA = _batchNoAgreeEULA;
                        _batchCompletionAction = null;
                        _batchTotalItems = 0;
                        _batchProcessedItems = 0;
                        _batchNoAgreeEULA = 0;
                        
                        Utils.LogWrite(LogEventType.Debug, "Batch processing completed, calling completion action");
                        MainWindowViewModel.Instance.CheckIsEmptyDB();

                        // Handle EULA declined items
                        if (noAgreeEULA > 0)
                        {
                            Utils.ShowInfoMessage(LogEventType.Warning, "Some CloudPacks have not had their EULA Approved yet and were skipped.", "Manually enable those CloudPacks to Agree to their EULA");
                        }

                        completionAction?.Invoke();
                    }
                    return;
                }
            }
            
            if (nextItem == null) return;
            
            try
            {
                nextItem.AddRemoveFromDB(
                    (isSuccess, status, isNoAgree) =>
                    {
                        Utils.LogWrite(LogEventType.Debug, $"CloudPack '{nextItem.Title}' processing completed: Success={isSuccess}, Status={status}, NoAgree={isNoAgree}");
                        
                        // Track progress for batch operations
                        lock (_queueLock)
                        {
                            if (_batchTotalItems > 0)
                            {
                                _batchProcessedItems++;
                                if (isNoAgree)
                                {
                                    _batchNoAgreeEULA++;
                                }
                                Utils.LogWrite(LogEventType.Debug, $"Batch progress: {_batchProcessedItems}/{_batchTotalItems} items processed, EULA declined: {_batchNoAgreeEULA}");
                            }
                        }
                        
                        // Schedule next item processing on main thread
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => ProcessNextInQueue());
                    },
                    isAsyncDB: true);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error processing CloudPack '{nextItem.Title}': {ex.Message}");
                
                // Track error for batch operations
                lock (_queueLock)
                {
                    if (_batchTotalItems > 0)
                    {
                        _batchProcessedItems++;
                    }
                }
                
                // Continue with next item even after error
                Scheduler.Schedule(RxApp.MainThreadScheduler, () => ProcessNextInQueue());
            }
        }

        // <summary>
        // LEGACY METHOD - Only logs a warning; items are processed sequentially through ProcessNextInQueue().
        // </summary>
        [Obsolete("This method is deprecated. Items are now processed sequentially through the queue to prevent database conflicts.")]
        protected virtual void ProcessQueuedItem(CloudPackItem item)
        {
            Utils.LogWrite(LogEventType.Warning, $"DEPRECATED: ProcessQueuedItem called for '{item.Title}'. Use sequential queue processing instead.");
        }

        // <summary>
        // Simulates validating a CloudPack item.
        // </summary>
        private async Task ValidateCloudPackAsync(CloudPackItem item)
        {
            // Simulate actual validation work
            await Task.Delay(100);
            Utils.DeepLogWrite($"Validated CloudPack: {item.Title}");
        }

        // <summary>
        // Simulates checking for updates for a CloudPack item.
        // </summary>
        private async Task CheckForUpdatesAsync(CloudPackItem item)
        {
            // Simulate update checking
            await Task.Delay(50);
            Utils.DeepLogWrite($"Checked for updates: {item.Title}");
        }

        // <summary>
        // Processes multiple CloudPackItems from a collection and adds them to the local queue.
        // Uses the new queue system for all operations.
        // </summary>
        // <param name="items">Collection of CloudPackItems to process</param>
        public void BatchProcessCloudPacks(IEnumerable<CloudPackItem> items)
        {
            if (items == null) return;

            Utils.LogWrite(LogEventType.Debug, "Starting batch processing of CloudPacks...");
            
            foreach (var item in items)
            {
                EnqueueCloudPackItem(item);
            }

            Utils.LogWrite(LogEventType.Debug, $"Batch processing initiated for {items.Count()} CloudPacks. Total queue size: {QueueCount}");
        }

        // <summary>
        // Processes all items currently in the queue until the queue is empty.
        // This method will continuously process items until QueueCount reaches 0.
        // </summary>
        public async Task ProcessAllQueuedItemsAsync()
        {
            Utils.LogWrite(LogEventType.Debug, $"Processing all queued items. Queue count: {QueueCount}");
            
            while (QueueCount > 0)
            {
                var item = DequeueCloudPackItem();
                if (item != null)
                {
                    try
                    {
                        await ProcessQueuedItemAsync(item);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error processing queued item '{item.Title}': {ex.Message}");
                    }
                }
            }
            
            Utils.LogWrite(LogEventType.Debug, "Finished processing all queued items.");
        }

        // <summary>
        // Validates and checks a queued item for updates without touching the database.
        // </summary>
        private async Task ProcessQueuedItemAsync(CloudPackItem item)
        {
            await ValidateCloudPackAsync(item);
            await CheckForUpdatesAsync(item);
        }

        // <summary>
        // LEGACY METHOD - No longer needed as items are processed automatically and sequentially.
        // The manual processing approach was replaced with automatic sequential queue processing.
        // </summary>
        [Obsolete("Manual processing is no longer needed. Items are processed automatically and sequentially.")]
        public bool ProcessNextQueuedItem()
        {
            Utils.LogWrite(LogEventType.Debug, $"ProcessNextQueuedItem called - processing is now automatic");
            return QueueCount > 0; // Return whether items are in queue
        }

        // <summary>
        // STUB - This method is now deprecated as sequential processing starts automatically.
        // </summary>
        [Obsolete("Sequential processing starts automatically when items are queued.")]
        public void StartSequentialProcessing()
        {
            Utils.LogWrite(LogEventType.Debug, $"StartSequentialProcessing called - processing starts automatically when items are queued");
        }

        private void OnOpenInfoPanel()
        {
            SoundPlayer.Instance.Pause();
            MainWindowViewModel.Instance.IsVisibleUserInfoPanel = true;
        }

        private void OnGoToOptionTab()
        {
            elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.CPM;
            elvezoFactory.Instance.ShowOptionsPage();
            OptionsView.Instance?.OptionNavigate(typeof(CPMOptionView));
        }

        private void OnDeactivateAllCloudPacks()
        {
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;

            // Check if queue is already processing - prevent concurrent operations
            if (IsProcessingQueue)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "CloudPack Processing:", "CloudPack processing is already in progress. Please wait for it to complete.");
                return;
            }

            MainWindowViewModel.Instance.ShowWaitDialog("Deactivating All CloudPacks:", "Please Wait...", false);

            DeactivateAllCloudPacks(() =>
            {
                MainWindowViewModel.Instance.ShowWaitDialog("Detecting and Cleaning Up Orphans:", "Please Wait...", false);
                Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                {
                    try
                    {
                        var dbProvider = ((App)Avalonia.Application.Current)!.GetDBProvider();
                        await dbProvider.CleanUpOrphansAsync();
                        
                        // Small delay to ensure UI updates complete before hiding dialog
                        await Task.Delay(1500);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error cleaning up orphans: {ex.Message}");
                    }
                    
                    // Schedule UI updates on main thread
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        MainWindowViewModel.Instance.HideWaitDialog();
                        ResultsViewModel.Instance.DoSearch(false);
                    });
                });
            });
        }

        public void DeactivateAllCloudPacks(Action? completedAction = null)
        {
            var itemsToProcess = Children.OfType<CloudPackItem>().Where(x => x.Model != null).ToList();
            
            if (itemsToProcess.Count == 0)
            {
                Utils.LogWrite(LogEventType.Debug, "No activated CloudPacks found to deactivate");
                completedAction?.Invoke();
                return;
            }
            
            Utils.LogWrite(LogEventType.Debug, $"Starting deactivation of {itemsToProcess.Count} CloudPacks using queue system");
            
            // Clear any existing queue items first
            ClearQueue();
            
            // Set up batch completion tracking
            _batchCompletionAction = completedAction;
            _batchTotalItems = itemsToProcess.Count;
            _batchProcessedItems = 0;
            _batchNoAgreeEULA = 0;
            
            // All CloudPackItem operations now use the queue - no direct database access
            foreach (var item in itemsToProcess)
            {
                EnqueueCloudPackItem(item);
            }
            
            Utils.LogWrite(LogEventType.Debug, $"Queued {itemsToProcess.Count} CloudPacks for deactivation");
        }

        public void ActivateAllCloudPacks(Action? completedAction = null)
        {
            var itemsToProcess = Children.OfType<CloudPackItem>().Where(x => x.Model == null).ToList();
            
            if (itemsToProcess.Count == 0)
            {
                Utils.LogWrite(LogEventType.Debug, "No deactivated CloudPacks found to activate");
                completedAction?.Invoke();
                return;
            }
            
            Utils.LogWrite(LogEventType.Debug, $"Starting activation of {itemsToProcess.Count} CloudPacks using queue system");
            
            // Clear any existing queue items first
            ClearQueue();
            
            // Set up batch completion tracking
            _batchCompletionAction = completedAction;
            _batchTotalItems = itemsToProcess.Count;
            _batchProcessedItems = 0;
            _batchNoAgreeEULA = 0;
            
            // All CloudPackItem operations now use the queue - no direct database access
            foreach (var item in itemsToProcess)
            {
                EnqueueCloudPackItem(item);
            }
            
            Utils.LogWrite(LogEventType.Debug, $"Queued {itemsToProcess.Count} CloudPacks for activation");
        }

        private void OnActiveAllCloudPacks()
        {
            if (LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense().IsExpired())
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "CloudPack Streaming Ended!", "Your Days of Streaming CloudPacks has ended. 'Upgrade' now to get Suppport, Updates with CLoud Streaming.");
                return;
            }
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;
            
            // Check if queue is already processing - prevent concurrent operations
            if (IsProcessingQueue)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "CloudPack Processing", "CloudPack processing is already in progress. Please wait for it to complete.");
                return;
            }

            MainWindowViewModel.Instance.ShowWaitDialog("Activating All CloudPacks ...", "Please Wait...", false);
            
            ActivateAllCloudPacks(() =>
            {
                MainWindowViewModel.Instance.HideWaitDialog();
            });
        }

        public List<IChildItemBase> GetDimmedItems()
        {
            return Children.Where(x => !x.IsShowHide && ((CloudPackItem)x).Model != null).ToList();
        }

        public List<IChildItemBase> GetHighlightedItems()
        {
            return Children.Where(x => x.IsHighlighted && ((CloudPackItem)x).Model != null).ToList();
        }

        // <summary>
        // LEGACY METHOD - Adds the AutoAddItems one after another.
        // Use ActivateAllCloudPacks() or DeactivateAllCloudPacks() with the queue system instead.
        // </summary>
        [Obsolete("This method is deprecated. Use ActivateAllCloudPacks() or DeactivateAllCloudPacks() with queue system instead.")]
        public void StartAutoAddItem(int idx = 0, Action? completedAction = null)
        {
            if (idx == 0) _NoAgreeEULA = 0;

            if (idx >= AutoAddItems.Count)
            {
                completedAction?.Invoke();
                MainWindowViewModel.Instance.CheckIsEmptyDB();

                if (_NoAgreeEULA > 0)
                {
                    Utils.ShowInfoMessage(LogEventType.Warning, "Some CloudPacks have not had their EULA Approved yet and were skipped.", "Manually enable those CloudPacks to Agree to their EUAL");
                }
            }
            else
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    var item = AutoAddItems[idx]!;

                    item.AddRemoveFromDB((isSuccess, status, isNoAgree) =>
                    {
                        if (isNoAgree) _NoAgreeEULA++;

                        idx++;
                        StartAutoAddItem(idx, completedAction);
                    }, isAsyncDB: false);
                });
            }
        }

        private int _NoAgreeEULA = 0;
    }
}

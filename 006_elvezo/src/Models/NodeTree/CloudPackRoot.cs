/*
 * Presents the CloudPack root node of the node tree and runs activation or deactivation of its
 * CloudPackItem children strictly one at a time. ActivateAllCloudPacks and DeactivateAllCloudPacks
 * pick children by whether Model is set, reset and fill the batch fields, then enqueue each item.
 * Enqueuing starts a chain on the main-thread scheduler only when none is running. Each
 * ProcessNextInQueue call dequeues one item, calls AddRemoveFromDB with a callback that updates
 * batch counters and schedules the next call. When the queue is found empty, the chain stops and
 * the stored batch completion action runs. The queue, the running flag and the batch counters are
 * shared state guarded by _queueLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive; // Needed for Unit type
using System.Reactive.Concurrency;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Input;
using elvezo.ViewModels.Documents;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Views.Documents;
using elvezo.Views.Options;
using DynamicData;
using ReactiveUI; // Needed for ReactiveCommand


namespace elvezo.Models.NodeTree
{
    /// <summary>
    /// Root tree item whose children are CloudPackItem nodes; it also carries the search-exclusion
    /// toggle and the expiry and info texts bound by the view.
    /// </summary>
    public class CloudPackRoot : ParentItemBase, ICloudPackRootItem
    {
        // Variables
        private bool _isProcessingQueue = false;
        /// <summary>
        /// Callback for the current activate/deactivate batch, run by ProcessNextInQueue once the
        /// queue drains; null means no batch completion work is pending.
        /// </summary>
        private Action? _batchCompletionAction = null;
        /// <summary>
        /// A value above zero marks a running batch; only then do the per-item callbacks update
        /// _batchProcessedItems and _batchNoAgreeEULA.
        /// </summary>
        private int _batchTotalItems = 0;
        private int _batchProcessedItems = 0;
        /// <summary>
        /// Number of batch items whose callback reported isNoAgree; a non-zero value at batch end
        /// produces the EULA warning.
        /// </summary>
        private int _batchNoAgreeEULA = 0;

        /// <summary>
        /// Items waiting for sequential processing; every read and write goes through _queueLock
        /// because enqueue calls and scheduler callbacks can touch it from different threads.
        /// </summary>
        private Queue<CloudPackItem> _cloudPackQueue = new Queue<CloudPackItem>();
        private readonly object _queueLock = new object();

        /// <summary>
        /// Source list walked by index in StartAutoAddItem.
        /// </summary>
        public List<CloudPackItem> AutoAddItems = new List<CloudPackItem>();
        /// <summary>
        /// Full set of CloudPack items kept aside so they can be put back into Children when search
        /// exclusion is switched off.
        /// </summary>
        public List<CloudPackItem> BackItems = new List<CloudPackItem>();
        private bool _IsExpired =false;
        public bool IsExpired { get => _IsExpired; set => this.RaiseAndSetIfChanged(ref _IsExpired, value); }
        public string? ExpiredText { get => _ExpiredText; set => this.RaiseAndSetIfChanged(ref _ExpiredText, value); }
        private string? _ExpiredText = "CloudPack Streaming Ended";
        

        /// <summary>
        /// Backed directly by the shared CPM option, so the value persists with the options rather
        /// than in this node.
        /// </summary>
        public bool IsExcludeSearch {
            get => elvezoOptions.Instance.CPMOption.IsExcludeSearch;
            set
            {
                this.RaiseAndSetIfChanged(ref elvezoOptions.Instance.CPMOption.IsExcludeSearch, value);
                // This node also listens for this message in its constructor and re-raises
                // IsExcludeSearch, so every bound view refreshes after the option changes.
                MessageBus.Current.SendMessage(new CPMOptionChangedMessage());

                if(value)
                {
                    // Excluding empties the visible tree; the items survive only in BackItems,
                    // which is what the else branch restores.
                    Children.Clear();
                    InfoText = "Excluded from Searches";
                }
                else
                {
                    InfoText = "";
                    // Re-adds the kept items in BackItems order, so BackItems must hold the
                    // complete list for the tree to be whole again.
                    Children.AddRange(BackItems);
                }
                IsVisibleInfoText= value;
                if(value)
                {
                    // Excluding also strips CloudPack entries from the current search results.
                    ResultsViewModel.Instance.RemoveCloudPacksFromResult();
                }
            }
        }

        private bool _IsVisibleInfoText;
        public bool IsVisibleInfoText { get => _IsVisibleInfoText; set => this.RaiseAndSetIfChanged(ref _IsVisibleInfoText, value); }
        private string? _InfoText ="";
        public string? InfoText { get => _InfoText; set => this.RaiseAndSetIfChanged(ref _InfoText, value); }
        
        //Commands
        public ICommand ActivateAllCommand { get; }
        public ICommand DeactivateAllCommand { get; }
        public ICommand GoToOptionCommand { get; } //Link to Option
        public ICommand OpenInfoPanelCommand { get; }

        private bool _IsAccountOffline;
        public bool IsAccountOffline { get => _IsAccountOffline; set => this.RaiseAndSetIfChanged(ref _IsAccountOffline, value); }
        /// <summary>
        /// EULA-skip counter used only by StartAutoAddItem; the queue path counts into
        /// _batchNoAgreeEULA instead.
        /// </summary>
        private int _NoAgreeEULA;


        /// <summary>
        /// Wires each command to its handler and subscribes to CPMOptionChangedMessage so
        /// IsExcludeSearch is re-read from the options whenever any sender reports a change.
        /// </summary>
        public CloudPackRoot()
        {
            // Id and Title are both the interface name, giving the root a fixed identity in the
            // tree.
            Id = nameof(ICloudPackRootItem);
            Title = nameof(ICloudPackRootItem);

            // Setup commands
            ActivateAllCommand = ReactiveCommand.Create(OnActiveAllCloudPacks);
            DeactivateAllCommand = ReactiveCommand.Create(OnDeactivateAllCloudPacks);
            GoToOptionCommand = ReactiveCommand.Create(OnGoToOptionTab);
            OpenInfoPanelCommand = ReactiveCommand.Create(OnOpenInfoPanel);

            // Removing this node hides the "CloudPacks" tree entry through the tree view model
            // instead of deleting it.
            RemoveNodeCommand = ReactiveCommand.Create(() => NodeTreeViewModel.Instance.HideNodeTreeItem("CloudPacks"));

            //REFRESH CLOUDPACK VIEW
            MessageBus.Current.Listen<CPMOptionChangedMessage>()
                .Subscribe(_ => this.RaisePropertyChanged("IsExcludeSearch"));
        }

        public void OnExcludeSearch()
        {
            // Flips the setter, so all exclusion side effects (children, info text, results) run.
            IsExcludeSearch = !IsExcludeSearch;
        }

        // NEW: Add item to queue for sequential processing
        public void EnqueueCloudPackItem(CloudPackItem item)
        {
            if (item == null) return;
            
            // The duplicate check compares Id against items still waiting only; an item already
            // dequeued and being processed can be queued again.
            lock (_queueLock)
            {
                // Check if item is already in queue
                if (_cloudPackQueue.ToList().Any(queuedItem => queuedItem.Id == item.Id))
                {
                    Utils.LogWrite(LogEventType.Warning, $"CloudPackItem '{item.Title}' is already in queue. Skipping duplicate.");
                    return;
                }
                
                _cloudPackQueue.Enqueue(item);
                Utils.LogWrite(LogEventType.Info, $"CloudPackItem '{item.Title}' added to queue. Queue count: {_cloudPackQueue.Count}");
            }
            
            // Called outside the lock; OnCloudPackItemQueued takes the lock itself to decide
            // whether to start processing.
            OnCloudPackItemQueued(item);
        }

        public CloudPackItem? DequeueCloudPackItem()
        {
            lock (_queueLock)
            {
                // Returns null on an empty queue instead of throwing from Dequeue.
                if (_cloudPackQueue.Count > 0)
                {
                    var item = _cloudPackQueue.Dequeue();
                    Utils.LogWrite(LogEventType.Info, $"CloudPackItem '{item.Title}' dequeued. Remaining in queue: {_cloudPackQueue.Count}");
                    return item;
                }
            }
            return null;
        }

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

        public bool IsProcessingQueue
        {
            // Read under the lock so callers see the flag as last set by OnCloudPackItemQueued or
            // ProcessNextInQueue.
            get { lock (_queueLock) { return _isProcessingQueue; } }
        }

        /// <summary>
        /// Drops waiting items and all batch state, so the completion action of an interrupted
        /// batch never runs; the running flag stays set until the chain finds the queue empty.
        /// </summary>
        public void ClearQueue()
        {
            lock (_queueLock)
            {
                int itemCount = _cloudPackQueue.Count;
                _cloudPackQueue.Clear();
                _batchCompletionAction = null;
                _batchTotalItems = 0;
                _batchProcessedItems = 0;
                _batchNoAgreeEULA = 0;
                Utils.LogWrite(LogEventType.Info, $"CloudPack queue cleared. {itemCount} items removed. Current item will complete normally.");
            }
        }

        /// <summary>
        /// Stops queue processing and removes all pending items.
        /// Use this to abort sequential processing cleanly.
        /// Note: The currently processing item will complete, but no subsequent items will be processed.
        /// </summary>
        public void StopQueueProcessing()
        {
            // Unlike ClearQueue, batch state is kept, so after the current item finishes the chain
            // finds an empty queue and still runs the stored completion action.
            lock (_queueLock)
            {
                int itemCount = _cloudPackQueue.Count;
                _cloudPackQueue.Clear();
                // Note: We don't reset _isProcessingQueue here because the current item may be in progress
                Utils.LogWrite(LogEventType.Info, $"CloudPack queue processing will stop after current item. {itemCount} pending items removed.");
            }
        }

        public CloudPackItem? PeekNextItem()
        {
            lock (_queueLock)
            {
                return _cloudPackQueue.Count > 0 ? _cloudPackQueue.Peek() : null;
            }
        }

        public List<CloudPackItem> GetQueuedItems()
        {
            lock (_queueLock)
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                return _cloudPackQueue.ToList();
            }
        }
        

        // Called when a new item is added to the queue
        private void OnCloudPackItemQueued(CloudPackItem item)
        {
            // Log the queuing activity
            Utils.DeepLogWrite($"CloudPack queued: {item.Title} (SKU: {item.SKU}), Queue count: {QueueCount}");
            
            // NEW: Start sequential processing if not already processing
            lock (_queueLock)
            {
                // Only the first enqueue while idle starts a chain; later enqueues just wait,
                // which keeps exactly one ProcessNextInQueue chain alive at a time.
                if (!_isProcessingQueue)
                {
                    // Flag is set before scheduling so a concurrent enqueue cannot start a second
                    // chain in the gap before ProcessNextInQueue runs.
                    _isProcessingQueue = true;
                    Utils.LogWrite(LogEventType.Info, "Starting sequential CloudPack queue processing");
                    
                    // Start processing on the main thread scheduler
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                    {
                        ProcessNextInQueue();
                    });
                }
                else
                {
                    Utils.DeepLogWrite($"Queue processing already in progress, '{item.Title}' will be processed when previous items complete");
                }
            }
        }

        /// <summary>
        /// Sequential queue processor - processes one item at a time to prevent database contention
        /// </summary>
        private void ProcessNextInQueue()
        {
            // Each call handles one item; the next call is scheduled from that item's callback, so
            // items run one after another, never overlapping.
            CloudPackItem? nextItem = null;
            
            lock (_queueLock)
            {
                if (_cloudPackQueue.Count > 0)
                {
                    nextItem = _cloudPackQueue.Dequeue();
                    Utils.LogWrite(LogEventType.Info, $"Processing CloudPack: '{nextItem.Title}', Remaining in queue: {_cloudPackQueue.Count}");
                }
                else
                {
                    // No more items to process
                    _isProcessingQueue = false;
                    // The flag is cleared under the same lock as the empty check, so an item
                    // enqueued afterwards starts a new chain.
                    Utils.LogWrite(LogEventType.Info, "CloudPack queue processing completed - no more items");
                    
                    // Execute batch completion action if present
                    if (_batchCompletionAction != null)
                    {
                        // Values are copied before the batch fields are reset so the warning and
                        // callback still see this batch's results.
                        var completionAction = _batchCompletionAction;
                        var noAgreeCount = _batchNoAgreeEULA;
                        
                        // Clear batch state
                        _batchCompletionAction = null;
                        _batchTotalItems = 0;
                        _batchProcessedItems = 0;
                        _batchNoAgreeEULA = 0;
                        
                        Utils.LogWrite(LogEventType.Info, "Batch processing completed, calling completion action");
                        
                        // Update main window state after batch completion
                        MainWindowViewModel.Instance.CheckIsEmptyDB();
                        
                        if (noAgreeCount > 0)
                        {
                            Utils.ShowInfoMessage(LogEventType.Warning, "Some CloudPacks have not had their EULA Approved yet and were skipped.", "Manually enable those CloudPacks to Agree to their EULA");
                        }
                        
                        // Runs last, after CheckIsEmptyDB and the warning, and while _queueLock is
                        // still held.
                        completionAction();
                    }
                    return;
                }
            }
            
            if (nextItem != null)
            {
                try
                {
                    // The callback is the only path that continues the chain, so the queue
                    // advances only when AddRemoveFromDB reports completion.
                    nextItem.AddRemoveFromDB((isSuccess, status, isNoAgree) =>
                    {
                        Utils.LogWrite(LogEventType.Info, $"CloudPack '{nextItem.Title}' processing completed: Success={isSuccess}, Status={status}, NoAgree={isNoAgree}");
                        
                        lock (_queueLock)
                        {
                            // Items enqueued outside a batch (for example via
                            // BatchProcessCloudPacks) leave the counters untouched.
                            if (_batchTotalItems > 0)
                            {
                                _batchProcessedItems++;
                                if (isNoAgree)
                                {
                                    _batchNoAgreeEULA++;
                                }
                                // Example: deactivating three packs where one reports isNoAgree
                                // ends at 3/3 with one EULA decline, which triggers the warning
                                // when the queue empties.
                                Utils.LogWrite(LogEventType.Info, $"Batch progress: {_batchProcessedItems}/{_batchTotalItems} items processed, EULA declined: {_batchNoAgreeEULA}");
                            }
                        }
                        
                        // Process next item on the main thread scheduler
                        Scheduler.Schedule(RxApp.MainThreadScheduler, () => ProcessNextInQueue());
                    }, true); // Silent = true to suppress popups
                }
                catch (Exception ex)
                {
                    // Only exceptions thrown synchronously by the AddRemoveFromDB call land here;
                    // the item counts as processed but not as a EULA decline.
                    Utils.LogWrite(LogEventType.Error, $"Error processing CloudPack '{nextItem.Title}': {ex.Message}");
                    
                    // Update progress even on error
                    lock (_queueLock)
                    {
                        if (_batchTotalItems > 0)
                        {
                            // Progress still advances so the processed count can reach the batch
                            // total after a failure.
                            _batchProcessedItems++;
                        }
                    }
                    
                    // Continue with next item even if current one failed
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () => ProcessNextInQueue());
                }
            }
        }

        /// <summary>
        /// Deprecated - queue processing is now handled automatically in sequential mode
        /// </summary>
        [Obsolete("This method is deprecated. Items are now processed sequentially through the queue to prevent database conflicts.")]
        protected virtual void ProcessQueuedItem(CloudPackItem item)
        {
            Utils.LogWrite(LogEventType.Warning, $"DEPRECATED: ProcessQueuedItem called for '{item.Title}'. Use sequential queue processing instead.");
            // This method is no longer used in the new sequential processing system
        }

        // Simulate item validation and preparation
        private async Task ValidateCloudPackAsync(CloudPackItem item)
        {
            // Only waits and logs; no validation logic runs here.
            await Task.Delay(100); // Simulate async work
            Utils.DeepLogWrite($"Validated CloudPack: {item.Title}");
        }

        // Simulate checking for updates from cloud service
        private async Task CheckForUpdatesAsync(CloudPackItem item)
        {
            await Task.Delay(50); // Simulate async work
            Utils.DeepLogWrite($"Checked for updates: {item.Title}");
        }
        
        /// <summary>
        /// Batch process multiple CloudPack items and queue them automatically
        /// </summary>
        /// <param name="items">Collection of CloudPack items to process</param>
        public void BatchProcessCloudPacks(IEnumerable<CloudPackItem> items)
        {
            // Enqueues without setting batch state, so no completion action, progress counting or
            // EULA warning follows these items.
            if (items == null) return;

            Utils.LogWrite(LogEventType.Info, "Starting batch processing of CloudPacks...");

            foreach (var item in items)
            {
                EnqueueCloudPackItem(item);
            }

            // Count() enumerates items a second time, and duplicates skipped by
            // EnqueueCloudPackItem are still counted here.
            Utils.LogWrite(LogEventType.Info, $"Batch processing initiated for {items.Count()} CloudPacks. Total queue size: {QueueCount}");
        }

        /// <summary>
        /// Process all queued items in the queue one after another
        /// </summary>
        public async Task ProcessAllQueuedItemsAsync()
        {
            // Drains the queue on the caller's context; items taken here are gone before
            // ProcessNextInQueue can dequeue them.
            Utils.LogWrite(LogEventType.Info, $"Processing all queued items. Queue count: {QueueCount}");

            // Process all items in queue
            while (QueueCount > 0)
            {
                // May return null if the queue emptied between the QueueCount check and this call,
                // which the null check below absorbs.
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

            Utils.LogWrite(LogEventType.Info, "Finished processing all queued items.");
        }

        /// <summary>
        /// Internal method to process a single queued item
        /// </summary>
        private async Task ProcessQueuedItemAsync(CloudPackItem item)
        {
            // Each item costs about 150 ms of delays in total; four items take roughly 600 ms.
            await ValidateCloudPackAsync(item);
            await CheckForUpdatesAsync(item);
        }

        /// <summary>
        /// Manually trigger processing of the next queued item
        /// </summary>
        /// <returns>True if items remain in the queue, false if queue was empty</returns>
        [Obsolete("Manual processing is no longer needed. Items are processed automatically and sequentially.")]
        public bool ProcessNextQueuedItem()
        {
            Utils.LogWrite(LogEventType.Info, "ProcessNextQueuedItem called - processing is now automatic");
            // Only reports whether items are still waiting; it processes nothing.
            return QueueCount > 0;
        }

        /// <summary>
        /// Manually trigger sequential queue processing
        /// </summary>
        [Obsolete("Sequential processing starts automatically when items are queued.")]
        public void StartSequentialProcessing()
        {
            Utils.LogWrite(LogEventType.Info, "StartSequentialProcessing called - processing starts automatically when items are queued");
        }

        // Command
        private void OnOpenInfoPanel()
        {
            // Pause music first
            SoundPlayer.Instance.Pause();
            // Sound is paused before the user info panel is shown.
            MainWindowViewModel.Instance.IsVisibleUserInfoPanel = true;
        }

        private void OnGoToOptionTab()
        {
            elvezoOptions.Instance.MainOption.LastOpenedOptionTab = OptionTabs.CPM;
            elvezoFactory.Instance.ShowOptionsPage();

            // The last-opened tab is set before the options page opens, and navigation is skipped
            // when no OptionsView instance exists.
            OptionsView.Instance?.OptionNavigate(typeof(CPMOptionView));
        }

        /// <summary>
        /// Refuses to start while a database job or a CloudPack chain is running, then deactivates
        /// all packs and afterwards cleans up orphans before refreshing results.
        /// </summary>
        private void OnDeactivateAllCloudPacks()
        {
            // Check if database processing is already in progress
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;

            // Check if CloudPack processing is already in progress
            if (IsProcessingQueue)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "CloudPack Processing:",  
                    "CloudPack processing is already in progress. Please wait for it to complete.");
                return;
            }

            // Use sequential processing to deactivate all CloudPacks with proper completion handling
            MainWindowViewModel.Instance.ShowWaitDialog("Deactivating All CloudPacks:", "Please Wait...");
            
            // Use DeactivateAllCloudPacks with completion action for proper sequential processing
            DeactivateAllCloudPacks(() => {
                // After all CloudPacks are deactivated, run orphan cleanup
                MainWindowViewModel.Instance.ShowWaitDialog("Detecting and Cleaning Up Orphans:", "Please Wait...");
                
                // Clean up orphans on a background thread
                Scheduler.Schedule(RxApp.TaskpoolScheduler, async () =>
                {
                    try
                    {
                        // Orphan cleanup runs on the task pool so the UI thread stays free while
                        // the database provider works.
                        await ((App)Avalonia.Application.Current!).GetDBProvider().CleanUpOrphansAsync();
                        await Task.Delay(1500);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"Error cleaning up orphans: {ex.Message}");
                    }

                    // Update UI on main thread
                    Scheduler.Schedule(RxApp.MainThreadScheduler, () => {
                        // Runs whether cleanup succeeded or failed, so the wait dialog is always
                        // closed and search results refreshed.
                        MainWindowViewModel.Instance.HideWaitDialog();
                        ResultsViewModel.Instance.DoSearch(false);
                    });
                });
            });
        }

        // NEW: Method with callback for sequential batch processing
        public void DeactivateAllCloudPacks(Action? completedAction = null)
        {
            // A child counts as active when its Model is set; processing each through
            // AddRemoveFromDB is what removes it.
            var activeCloudPacks = Children.OfType<CloudPackItem>().Where(x => x.Model != null).ToList();
            
            if (activeCloudPacks.Count == 0)
            {
                Utils.LogWrite(LogEventType.Info, "No activated CloudPacks found to deactivate");
                // With nothing to do the callback runs at once, synchronously, before any queue
                // work.
                completedAction?.Invoke();
                return;
            }

            Utils.LogWrite(LogEventType.Info, $"Starting deactivation of {activeCloudPacks.Count} CloudPacks using queue system");
            
            // Clears leftovers so the new batch total matches exactly the items queued below.
            ClearQueue();
            // Batch fields are set before enqueuing because the first enqueue schedules
            // processing, and the per-item callbacks read these fields.
            _batchCompletionAction = completedAction;
            _batchTotalItems = activeCloudPacks.Count;
            _batchProcessedItems = 0;
            _batchNoAgreeEULA = 0;
            
            // Queue all CloudPacks for sequential processing
            foreach (CloudPackItem cloudPack in activeCloudPacks)
            {
                EnqueueCloudPackItem(cloudPack);
            }
            
            Utils.LogWrite(LogEventType.Info, $"Queued {activeCloudPacks.Count} CloudPacks for deactivation");
        }

        // NEW: Method with callback for completion notification
        public void ActivateAllCloudPacks(Action? completedAction = null)
        {
            // Inverse of deactivation: only children without a Model are queued so AddRemoveFromDB
            // adds them.
            var deactivatedCloudPacks = Children.OfType<CloudPackItem>().Where(x => x.Model == null).ToList();
            
            if (deactivatedCloudPacks.Count == 0)
            {
                Utils.LogWrite(LogEventType.Info, "No deactivated CloudPacks found to activate");
                completedAction?.Invoke();
                return;
            }

            Utils.LogWrite(LogEventType.Info, $"Starting activation of {deactivatedCloudPacks.Count} CloudPacks using queue system");
            
            ClearQueue();
            _batchCompletionAction = completedAction;
            _batchTotalItems = deactivatedCloudPacks.Count;
            _batchProcessedItems = 0;
            _batchNoAgreeEULA = 0;
            
            // Queue all CloudPacks for sequential processing
            foreach (CloudPackItem cloudPack in deactivatedCloudPacks)
            {
                EnqueueCloudPackItem(cloudPack);
            }
            
            Utils.LogWrite(LogEventType.Info, $"Queued {deactivatedCloudPacks.Count} CloudPacks for activation");
        }


        private void OnActiveAllCloudPacks()
        {
            // Check License 1st
            var model = LicenseWindowViewModel.Instance.ActivatedLicense.GetLicense();
            // An expired license stops activation before any database or queue check.
            if (model.IsExpired())
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "CloudPack Streaming Ended!", 
                    "Your Days of Streaming CloudPacks has ended. 'Upgrade' now to get Suppport, Updates with CLoud Streaming.");
                return;
            }

            // Check if database processing is already in progress
            if (MainWindowViewModel.Instance.IsDBProcessing(true)) return;

            // Check if CloudPack processing is already in progress
            if (IsProcessingQueue)
            {
                Utils.ShowInfoMessage(LogEventType.Warning, "CloudPack Processing", 
                    "CloudPack processing is already in progress. Please wait for it to complete.");
                return;
            }

            // Use sequential processing to activate all CloudPacks with proper completion handling
            MainWindowViewModel.Instance.ShowWaitDialog("Activating All CloudPacks ...", "Please Wait...");
            
            // Use ActivateAllCloudPacks with completion action for proper sequential processing
            ActivateAllCloudPacks(() => {
                // Hiding the dialog happens only when the whole batch finishes, or immediately if
                // no pack needed activation.
                MainWindowViewModel.Instance.HideWaitDialog();
                // The batch completion handler in ProcessNextInQueue will call:
                // - MainWindowViewModel.Instance.CheckIsEmptyDB()
                // - Show warning dialog if any items were skipped due to EULA
            });
        }

        public List<IChildItemBase> GetDimmedItems()
        {
            // The cast to CloudPackItem is reached only for hidden children, and it assumes every
            // child is a CloudPackItem.
            return Children.Where(x => x.IsShowHide == false && ((CloudPackItem)x).Model != null).ToList();
        }
     
        public List<IChildItemBase> GetHighlightedItems()
        {
            // Same pattern as GetDimmedItems, selecting highlighted children that have a Model.
            return Children.Where(x => x.IsHighlighted == true && ((CloudPackItem)x).Model != null).ToList();
        }

        [Obsolete("This method is deprecated. Use ActivateAllCloudPacks() or DeactivateAllCloudPacks() with queue system instead.")]
        public void StartAutoAddItem(int idx =0, Action? completedAction = null)
        {
            // The EULA counter is reset only at the start of a run, so counts add up across the
            // recursive calls.
            if (idx == 0)
            {
                _NoAgreeEULA = 0;
            }
            // Example: with two AutoAddItems, calls go idx 0, then 1, then 2; at 2 the callback
            // runs first, followed by CheckIsEmptyDB and the optional warning.
            if (idx >= AutoAddItems.Count)
            {
                completedAction?.Invoke();

                // Update main window state after auto add completion
                MainWindowViewModel.Instance.CheckIsEmptyDB();

                if(_NoAgreeEULA > 0)
                {
                    Utils.ShowInfoMessage(LogEventType.Warning, "Some CloudPacks have not had their EULA Approved yet and were skipped.", "Manually enable those CloudPacks to Agree to their EUAL");
                }
                return;
            }
            
            // Each item starts on the main-thread scheduler; the next index is requested only from
            // the item's callback, giving sequential processing without a queue.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                AutoAddItems[idx].AddRemoveFromDB(( isSuccess,  status, isNoAgree) =>
                {
                    if(isNoAgree)
                    {
                        _NoAgreeEULA++;
                    }

                    // Pre-increment passes the next index; this call passes false where the queue
                    // path passes true.
                    StartAutoAddItem(++idx, completedAction);
                }, false);
            });
        }
    }
}

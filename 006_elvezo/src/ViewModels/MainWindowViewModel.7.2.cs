using System;

namespace elvezo.ViewModels
{
    /// <summary>
    /// Main ViewModel class that serves as the primary controller for the ElveZo application.
    /// 
    /// This class manages the overall application state, dock layout, user interactions, audio playback,
    /// and coordinates between different components. It handles:
    /// - Dock layout management and tab state tracking
    /// - Keyboard input and navigation
    /// - Audio playback control and position tracking
    /// - UI panel visibility
    /// 
    /// The ViewModel uses ReactiveUI for reactive programming patterns. It maintains references to various
    /// services and child ViewModels to coordinate application behavior.
    /// </summary>
    public partial class MainWindowViewModel : ReactiveUI.ReactiveObject
    {
        /// <summary>
        /// Sets up event handlers for dock factory events that manage UI state and tab switching.
        /// </summary>
        /// <param name="factory">
        /// The dock factory instance to attach event handlers to.
        /// </param>
        private void AddFactoryEvents(Dock.Model.Core.IFactory factory)
        {
            // Event handler for when a dockable tool/document is deactivated (lost focus)
            factory.DockableDeactivated += (_, args) => { };
            // Event handler for when the active dockable changes (tab switching)
            // This is the main event that handles UI state changes when switching between tabs
            factory.ActiveDockableChanged += (_, args) =>
            {
                // Handle switching to/from results (search results) tab
                if (args.Dockable is elvezo.ViewModels.Documents.ResultsViewModel resultsViewModel)
                {
                    // Records the last activated results tab as the shared instance, so later code
                    // and RecallStatus act on that tab.
                    elvezo.ViewModels.Documents.ResultsViewModel.Instance = resultsViewModel;
                    elvezo.ViewModels.Tools.SearchBarViewModel.Instance.IsEnableSearchPanel = true;
                    // Don't override pitch slider visibility when in sampler or trigger mode
                    if (!elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsSamplerMode && 
                        !elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsTriggerMode)
                    {
                        elvezo.ViewModels.Tools.PitchSliderViewModel.Instance.IsVisiblePanel = true;
                    }
                    elvezo.ViewModels.Tools.CommandBarViewModel.Instance.IsVisiblePanel = true;
                    elvezo.MenuBinding.MainMenuService.Instance.Action_Add_To_Taglist.IsEnabled = true;
                    elvezo.MenuBinding.MainMenuService.Instance.Action_Play_Random_Sound.IsEnabled = true;
                    elvezo.ViewModels.Tools.CommandBarViewModel.Instance.SetVisibleTaglistButton(true);
                    resultsViewModel.RecallStatus(); // restores search status of last visited Results tab
                }
                // Handle switching to taglist or options (non-results) tab
                else if (args.Dockable is elvezo.ViewModels.Documents.TaglistViewModel || 
                        args.Dockable is elvezo.ViewModels.Documents.OptionsViewModel)
                {
                    elvezo.ViewModels.Tools.SearchBarViewModel.Instance.IsEnableSearchPanel = false;
                    elvezo.ViewModels.Tools.PitchSliderViewModel.Instance.IsVisiblePanel = false;
                    elvezo.ViewModels.Tools.CommandBarViewModel.Instance.IsVisiblePanel = false;
                    elvezo.MenuBinding.MainMenuService.Instance.Action_Add_To_Taglist.IsEnabled = false;
                    elvezo.MenuBinding.MainMenuService.Instance.Action_Play_Random_Sound.IsEnabled = false;
                    elvezo.ViewModels.Tools.CommandBarViewModel.Instance.SetVisibleTaglistButton(false);
                    if (args.Dockable is elvezo.ViewModels.Documents.TaglistViewModel)
                    {
                        // Don't override pitch slider visibility when in sampler or trigger mode
                        if (!elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsSamplerMode && 
                            !elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsTriggerMode)
                        {
                            elvezo.ViewModels.Tools.PitchSliderViewModel.Instance.IsVisiblePanel = true;
                        }
                        // if taglist gains focus and Results hasn't been run yet, do so now
                        elvezo.ViewModels.Documents.ResultsViewModel.Instance.FirstSearch();
                    }
                }

                // Update tab state based on the newly activated dockable
                if (args.Dockable is elvezo.ViewModels.Documents.TaglistViewModel)
                {
                    TabState = elvezo.Model.Enum.TabStateEnum.TAB_TAGLIST;
                    // Shows the command bar again after the branch above hid it for the taglist.
                    // The net result is that the taglist keeps the command bar but not its taglist
                    // button.
                    elvezo.ViewModels.Tools.CommandBarViewModel.Instance.IsVisiblePanel = true;
                }
                else if (args.Dockable is elvezo.ViewModels.Tools.NodeTreeViewModel ||
                         args.Dockable is elvezo.ViewModels.NodeTree.CommonTreeDataGridViewModel)
                {
                    TabState = elvezo.Model.Enum.TabStateEnum.TAB_NODETREE;
                }
                else if (!(args.Dockable is elvezo.ViewModels.Tools.WaveformViewModel ||
                           args.Dockable is elvezo.ViewModels.Tools.QAPViewModel))
                {
                    TabState = elvezo.Model.Enum.TabStateEnum.TAB_RESULTS;
                }
            };
            // Event handler for when the focused dockable changes (keyboard focus management)
            // This handles input routing and UI feedback for different focusable components
            factory.FocusedDockableChanged += (_, args) =>
            {
                // Resets focusability for every focus change first. The Markers and Details
                // branches below then override this for their own tab.
                if (elvezo.ViewModels.Documents.ResultsViewModel.Instance != null)
                {
                    elvezo.ViewModels.Documents.ResultsViewModel.Instance.IsResultsFocusable = true;
                }
                if (elvezo.ViewModels.Tools.MarkersViewModel.Instance != null)
                {
                    elvezo.ViewModels.Tools.MarkersViewModel.Instance.IsMarkerFocusable = false;
                }
                if (elvezo.ViewModels.Tools.DetailsViewModel.Instance != null)
                {
                    elvezo.ViewModels.Tools.DetailsViewModel.Instance.IsDetailsFocusable = false;
                }

                // Handle focus gain for results tab (enables search panel and main menu actions)
                if (args.Dockable is elvezo.ViewModels.Documents.ResultsViewModel resultsViewModel)
                {
                    elvezo.ViewModels.Tools.SearchBarViewModel.Instance.IsEnableSearchPanel = true;
                    elvezo.MenuBinding.MainMenuService.Instance.Action_Add_To_Taglist.IsEnabled = true;
                    elvezo.MenuBinding.MainMenuService.Instance.Action_Play_Random_Sound.IsEnabled = true;
                }
                // Handle focus gain for non-results tabs (disable search and certain actions)
                else if (args.Dockable is elvezo.ViewModels.Documents.TaglistViewModel ||
                    args.Dockable is elvezo.ViewModels.Documents.OptionsViewModel)
                {
                    elvezo.ViewModels.Tools.SearchBarViewModel.Instance.IsEnableSearchPanel = false;
                    elvezo.MenuBinding.MainMenuService.Instance.Action_Add_To_Taglist.IsEnabled = false;
                    elvezo.MenuBinding.MainMenuService.Instance.Action_Play_Random_Sound.IsEnabled = false;
                }

                // Update tab state based on the newly focused dockable
                if (args.Dockable is elvezo.ViewModels.Documents.TaglistViewModel)
                {
                    TabState = elvezo.Model.Enum.TabStateEnum.TAB_TAGLIST;
                }
                else if (args.Dockable is elvezo.ViewModels.Tools.NodeTreeViewModel ||
                         args.Dockable is elvezo.ViewModels.NodeTree.CommonTreeDataGridViewModel)
                {
                    TabState = elvezo.Model.Enum.TabStateEnum.TAB_NODETREE;
                }
                // Don't change tab state when switching to Waveform or QAP tabs
                // These should preserve the current state (TAB_RESULTS or TAB_TAGLIST)
                else if (args.Dockable is elvezo.ViewModels.Tools.WaveformViewModel || 
                         args.Dockable is elvezo.ViewModels.Tools.QAPViewModel)
                {
                    // Keep current TabState unchanged - don't reset to TAB_RESULTS
                    // This ensures playback controls remain enabled after File Browse
                }
                else
                {
                    TabState = elvezo.Model.Enum.TabStateEnum.TAB_RESULTS;
                }

                // Start/stop file system watcher based on active tab
                if (args.Dockable is elvezo.ViewModels.Documents.TaglistViewModel)
                {
                    elvezo.ViewModels.Documents.TaglistViewModel.Instance.StartFileWatcher();
                }
                else
                {
                    elvezo.ViewModels.Documents.TaglistViewModel.Instance.StopFileWatcher();
                }
                
                if (args.Dockable is elvezo.ViewModels.Tools.ProcessViewModel)
                {
                    elvezo.Helper.Utils.DeepLogWrite("*** PROCESS TAB ACTIVATED *** - Refreshing presets with temporary file watcher");
                    elvezo.ViewModels.Tools.ProcessViewModel.Instance.RefreshPresetsWithTemporaryFileWatcher();
                }

                // Refresh metadata display when MetadataViewModel gains focus
                if (args.Dockable is elvezo.ViewModels.Tools.MetadataViewModel)
                {
                    // Refresh the metadata display using the same method as the refresh button
                    // but WITHOUT changing the selected radio button
                    elvezo.ViewModels.Tools.MetadataViewModel.Instance.DisplayMetaChunks(false); // don't set button to false
                }

                // Update focusability states for UI components when focus changes
                elvezo.ViewModels.Tools.MarkersViewModel MarkerstVM = args.Dockable as elvezo.ViewModels.Tools.MarkersViewModel;
                if (MarkerstVM != null)
                {
                    if (elvezo.ViewModels.Documents.ResultsViewModel.Instance != null)
                    {
                        elvezo.ViewModels.Documents.ResultsViewModel.Instance.IsResultsFocusable = false;
                    }
                    if (elvezo.ViewModels.Tools.MarkersViewModel.Instance != null)
                    {
                        elvezo.ViewModels.Tools.MarkersViewModel.Instance.IsMarkerFocusable = true;
                    }
                    if (elvezo.ViewModels.Tools.DetailsViewModel.Instance != null)
                    {
                        elvezo.ViewModels.Tools.DetailsViewModel.Instance.IsDetailsFocusable = false;
                    }
                }

                elvezo.ViewModels.Tools.DetailsViewModel DetailstVM = args.Dockable as elvezo.ViewModels.Tools.DetailsViewModel;
                if (DetailstVM != null)
                {
                    if (elvezo.ViewModels.Documents.ResultsViewModel.Instance != null)
                    {
                        elvezo.ViewModels.Documents.ResultsViewModel.Instance.IsResultsFocusable = false;
                    }
                    if (elvezo.ViewModels.Tools.MarkersViewModel.Instance != null)
                    {
                        elvezo.ViewModels.Tools.MarkersViewModel.Instance.IsMarkerFocusable = false;
                    }
                    if (elvezo.ViewModels.Tools.DetailsViewModel.Instance != null)
                    {
                        elvezo.ViewModels.Tools.DetailsViewModel.Instance.IsDetailsFocusable = true;
                    }
                }
            };
            
            // Debug event handlers to monitor when documents/tools are added, removed, opened, or closed
            factory.DockableAdded += (_, args) =>
            {
                // The Id sent to the node tree context menu may be null when the dockable is null.
                elvezo.Helper.Utils.DeepLogWrite($"[DockableAdded] {args.Dockable?.Title}");
                elvezo.Views.Tools.NodeTreeView.Instance?.UpdateContextMenuItem(args.Dockable?.Id, true);
            };
            
            factory.DockableRemoved += (_, args) =>
            {
                // Only logging happens here. Context menu state is updated on close, so it is not
                // updated twice.
                elvezo.Helper.Utils.DeepLogWrite($"[DockableRemoved] {args.Dockable?.Title}");
                // Note: Context menu update is handled in DockableClosed event
                // to avoid double processing
            };
            
            factory.DockableClosed += (_, args) =>
            {
                elvezo.Helper.Utils.DeepLogWrite($"[DockableClosed] {args.Dockable?.Title}");
                elvezo.Views.Tools.NodeTreeView.Instance?.UpdateContextMenuItem(args.Dockable?.Id, false);
            };
            
            factory.DockableMoved += (_, args) =>
            {
                elvezo.Helper.Utils.DeepLogWrite($"[DockableMoved] {args.Dockable?.Title}");
            };
            
            factory.DockableSwapped += (_, args) =>
            {
                elvezo.Helper.Utils.DeepLogWrite($"[DockableSwapped] {args.Dockable?.Title}");
            };
            
            factory.DockablePinned += (_, args) =>
            {
                elvezo.Helper.Utils.DeepLogWrite($"[DockablePinned] {args.Dockable?.Title}");
            };
            
            factory.DockableUnpinned += (_, args) =>
            {
                elvezo.Helper.Utils.DeepLogWrite($"[DockableUnpinned] {args.Dockable?.Title}");
            };
            
            // Window events
            factory.WindowOpened += (_, args) =>
            {
                elvezo.Helper.Utils.DeepLogWrite($"[WindowOpened] {args.Window?.Title}");
            };
            
            factory.WindowClosed += (_, args) =>
            {
                elvezo.Helper.Utils.DeepLogWrite($"[WindowClosed] {args.Window?.Title}");
            };
            
            factory.WindowAdded += (_, args) =>
            {
                elvezo.Helper.Utils.DeepLogWrite($"[WindowAdded] {args.Window?.Title}");
            };
            
            factory.WindowRemoved += (_, args) =>
            {
                elvezo.Helper.Utils.DeepLogWrite($"[WindowRemoved] {args.Window?.Title}");
            };
        }        
        /// <summary>
        /// Closes the current dock layout and initiates the close operation.
        /// </summary>
        public void CloseLayout()
        {
            Dock.Model.Core.IDock dock = Layout;
            if (dock != null)
            {
                if (dock.Close.CanExecute(null))
                {
                    dock.Close.Execute(null);
                }
            }
        }
        /// <summary>
        /// Handles layout reset commands from the Window menu.
        /// Switches between different dock layout configurations.
        /// </summary>
        /// <param name="obj">
        /// String parameter indicating the layout index to switch to.
        /// </param>
        public void OnResetLayout(string obj)
        {
            // The initial 1 is overwritten: if parsing fails, TryParse sets value to 0, selecting
            // layout index 0 rather than 1.
            int value = 1; // default, 0 index is old dblite layout; 1 index is new edition layout.
            int.TryParse(obj, out value); // force int value.

            // Close current layout before switching
            if ((Layout != null) && (Layout.Close.CanExecute(null)))
            {
                Layout.Close.Execute(null);
            }

            elvezoFactory FactoryObj = _factory as elvezoFactory;
            if (FactoryObj != null)
            {
                _MainOption.LayoutIndex = value;
                if (Layout != null)
                {
                    // Runs only when a layout already exists. With no layout, the new index is
                    // stored but nothing is rebuilt.
                    FactoryObj.ReloadLayout();
                    Factory?.InitLayout(Layout);
                    InitializeDock(elvezo.Models.elvezoOptions.Instance.MainOption.IsEditPanelLayout);
                    // Navigate back to home when changing layouts
                    Dock.Model.Controls.IRootDock RootDock = Layout;
                    if (RootDock != null)
                    {
                        RootDock.Navigate.Execute("Home");
                    }
                }
            }
        }
        /// <summary>
        /// Toggles visibility of the left sidebar containing the directory tree view.
        /// </summary>
        /// <param name="param">
        /// Boolean or string parameter indicating desired visibility state.
        /// </param>
        public void OnHideShowLeftSidebar(object param)
        {
            bool enable = false;
            // A string parameter counts as enabled unless it is exactly "False". Null or other
            // types mean disabled.
            if (param is bool)
                enable = (bool)param;
            else if (param is string) // This can happen if CommandParameter="False" or CommandParameter="True".
                enable = !((string)param == "False");

            // If keyboard is on we only want keyboard shortcuts to work.
            if (enable && elvezo.Models.Utils.HasFocus)
                return;

            elvezoFactory FactoryObj = _factory as elvezoFactory;
            if (FactoryObj != null)
            {
                // The local flag and the persisted option are changed together so that they stay
                // in agreement.
                if (isVisibleNodeTree)
                {
                    FactoryObj.RemoveNodeTreeDock();
                    isVisibleNodeTree = false;
                    // Sync with global options for persistence
                    elvezo.Models.elvezoOptions.Instance.MainOption.IsVisibleLeftPanel = false;
                }
                else
                {
                    FactoryObj.InsertNodeTreeDock();
                    isVisibleNodeTree = true;
                    // Sync with global options for persistence
                    elvezo.Models.elvezoOptions.Instance.MainOption.IsVisibleLeftPanel = true;
                }
            }
        }
        /// <summary>
        /// Toggles visibility of the right sidebar containing the details panel.
        /// </summary>
        /// <param name="param">
        /// Boolean or string parameter indicating desired visibility state.
        /// </param>
        public void OnHideShowRightSidebar(object param)
        {
            bool enable = false;
            if (param is bool)
                enable = (bool)param;
            else if (param is string) // This can happen if CommandParameter="False" or CommandParameter="True".
                enable = !((string)param == "False");

            // If keyboard is on we only want keyboard shortcuts to work.
            if (enable && elvezo.Models.Utils.HasFocus)
                return;

            elvezoFactory FactoryObj = _factory as elvezoFactory;
            if (FactoryObj != null)
            {
                if (isVisibleDetails)
                {
                    FactoryObj.RemoveDetailsDock();
                    isVisibleDetails = false;
                    // Sync with global options for persistence
                    elvezo.Models.elvezoOptions.Instance.MainOption.IsVisibleRightPanel = false;
                }
                else
                {
                    FactoryObj.InsertDetailsDock();
                    isVisibleDetails = true;
                    // Sync with global options for persistence
                    elvezo.Models.elvezoOptions.Instance.MainOption.IsVisibleRightPanel = true;
                }
            }
        }
        /// <summary>
        /// Toggles visibility of the QAP dock.
        /// Only available in Editor or Manager versions.
        /// </summary>
        private void OnHideShowQAP()
        {
            // Editions at or below Designer in enum order cannot use QAP, so this depends on the
            // order of the enum values.
            if (Version <= elvezo.Model.Enum.VersionControl.Designer) // only available in Editor or Manager versions
                return;

            // If keyboard is on we only want keyboard shortcuts to work.
            if (elvezo.Models.Utils.HasFocus)
                return;

            elvezoFactory FactoryObj = _factory as elvezoFactory;
            if (FactoryObj != null)
            {
                // The persisted option itself is the visibility state here, unlike the side
                // panels, which keep a separate field.
                if (_MainOption.IsVisibleQAP)
                {
                    FactoryObj.RemoveQAPDock();
                    _MainOption.IsVisibleQAP = false;

                    // Clear all loaded data in the QAP view model when closing the tab.
                    if (elvezo.ViewModels.Tools.QAPViewModel.Instance != null)
                    {
                        // QAP data is cleared only when the tab is hidden through this toggle.
                        elvezo.ViewModels.Tools.QAPViewModel.Instance.ResetQAP();
                    }
                }
                else
                {
                    FactoryObj.InsertQAPDock();
                    _MainOption.IsVisibleQAP = true;
                }
            }
        }
        /// <summary>
        /// Calculates the playback length in bytes (two bytes per sample) for a sound view model.
        /// </summary>
        /// <param name="svm">
        /// The sound view model containing file properties.
        /// </param>
        /// <returns>
        /// The calculated file length in bytes, or 0 if the view model is null.
        /// </returns>
        public long GetFileLengthInBytes(elvezo.ViewModels.Documents.SoundViewModel svm)
        {
            long filelength = 0;
            if (svm != null)
            {
                // Bytes assume 16-bit PCM: rate × seconds × channels × 2. Example: 44100 Hz, 2.5
                // s, 2 channels gives 44100 × 2.5 × 2 = 220500 samples, ×2 = 441000 bytes. The
                // cast to long truncates the fractional sample count before doubling.
                filelength = (long)((int)svm.sample_rate.Value * (double)svm.length.Value * (int)svm.channels.Value) * 2;
            }

            return filelength;
        }
        /// <summary>
        /// Calculates the playback length in bytes (two bytes per sample) for a tag view model.
        /// </summary>
        /// <param name="tvm">
        /// The tag view model containing file properties.
        /// </param>
        /// <returns>
        /// The calculated file length in bytes, or 0 if the view model is null.
        /// </returns>
        public long GetFileLengthInBytes(elvezo.ViewModels.Documents.TagViewModel tvm)
        {
            long filelength = 0;
            if (tvm != null)
            {
                // The product is computed in whatever numeric types TagModel exposes, then
                // truncated to long before the ×2. Example: 48000 Hz, 1.0 s, 1 channel gives 96000
                // bytes.
                filelength = (long)(tvm.TagModel.sample_rate * tvm.TagModel.length * tvm.TagModel.channels) * 2;
            }

            return filelength;
        }
        /// <summary>
        /// Calculates the playback length in bytes (two bytes per sample) for a tag model.
        /// </summary>
        /// <param name="tvm">
        /// The tag model containing file properties.
        /// </param>
        /// <returns>
        /// The calculated file length in bytes, or 0 if the model is null.
        /// </returns>
        public long GetFileLengthInBytes(elvezo.Model.TagModel tvm)
        {
            long filelength = 0;
            if (tvm != null)
            {
                // Same formula as the TagViewModel overload. Any change to the byte estimate has
                // to be made in all four places so the results stay consistent.
                filelength = (long)(tvm.sample_rate * tvm.length * tvm.channels) * 2;
            }

            return filelength;
        }
        /// <summary>
        /// Gets the playback length in bytes for the currently selected sound/item based on active tab.
        /// </summary>
        /// <returns>
        /// The calculated file length in bytes for the selected item.
        /// </returns>
        public long GetSelectedFileLengthInBytes()
        {
            long filelength = 0;
            if (TabState == elvezo.Model.Enum.TabStateEnum.TAB_RESULTS)
            {
                elvezo.ViewModels.Documents.SoundViewModel svm = elvezo.ViewModels.Documents.ResultsViewModel.Instance.SelectedSound;
                if (svm != null)
                {
                    // Check for null values before using them
                    if (!svm.sample_rate.HasValue || !svm.length.HasValue || !svm.channels.HasValue)
                    {
                        elvezo.Helper.Utils.LogWrite(elvezo.Helper.LogEventType.Warning, $"GetSelectedFileLengthInBytes: Missing required audio properties in TAB_RESULTS");
                        return filelength;
                    }
                    
                    // Only reached when the three nullable properties used have values. The
                    // formula ignores bit_depth and always assumes two bytes per sample.
                    filelength = (long)((int)svm.sample_rate.Value * (double)svm.length.Value * (int)svm.channels.Value) * 2;
                }
            }
            else if (TabState == elvezo.Model.Enum.TabStateEnum.TAB_TAGLIST)
            {
                var taglist = elvezo.ViewModels.Documents.TaglistViewModel.Instance.SelectedSounds;
                if (taglist == null || taglist.Count == 0)
                {
                    return filelength;
                }
                
                elvezo.ViewModels.Documents.TagViewModel tvm = taglist[0];
                if (tvm != null)
                {
                    // Only the first selected tag is measured. A multi-selection never sums its
                    // lengths.
                    filelength = (long)(tvm.TagModel.sample_rate * tvm.TagModel.length * tvm.TagModel.channels) * 2;
                }
            }
            // Handle TAB_NODETREE for bulk process execution
            else if (TabState == elvezo.Model.Enum.TabStateEnum.TAB_NODETREE)
            {
                elvezo.ViewModels.Documents.SoundViewModel svm = GetFileInfo();
                if (svm == null)
                {
                    return filelength;
                }
                
                // Check for null values before using them
                // NodeTree processes may not have complete audio data (sample_rate, length, channels)
                if (!svm.sample_rate.HasValue || !svm.length.HasValue || !svm.channels.HasValue)
                {
                    elvezo.Helper.Utils.LogWrite(elvezo.Helper.LogEventType.Warning, $"GetSelectedFileLengthInBytes: Missing required audio properties (sample_rate, length, or channels)");
                    return filelength;
                }
                
                // Like the results branch, this branch does not require bit_depth, so node-tree
                // items without a bit depth still get a size.
                filelength = (long)((int)svm.sample_rate.Value * (double)svm.length.Value * (int)svm.channels.Value) * 2;
            }

            // Any other tab state, a missing selection or incomplete audio data yields 0, so
            // callers must accept 0 as "unknown".
            return filelength;
        }
        /// <summary>
        /// Checks if the provided value is an accurate measure of seconds.
        /// </summary>
        /// <param name="seconds">
        /// The value to check for accuracy range.
        /// </param>
        /// <returns>
        /// True if the value is within accurate timespan range, false otherwise.
        /// </returns>
        private bool IsRangeSecondsValue(double seconds)
        {
            DateTime CurDate = System.DateTime.Today;
            DateTime Min = DateTime.MinValue;
            DateTime Max = DateTime.MaxValue;
            // Today's date is the reference. The allowed range is the number of seconds that can
            // be added to today without leaving the DateTime range, which is roughly −63.9 billion
            // to +251 billion seconds. Values outside it, and NaN, make the method return false.
            TimeSpan t1 = Min.Subtract(CurDate);
            TimeSpan t2 = Max.Subtract(CurDate);
            // NaN compares false both here and below, so NaN passes as in range. Infinities are
            // rejected.
            if (seconds < t1.TotalSeconds)
                return false;
            if (seconds > t2.TotalSeconds)
                return false;

            return true;
        }
        /// <summary>
        /// Timer update callback that handles periodic UI updates for playback position and controls.
        /// Updates time displays, playback controls, and resets position when appropriate for looping.
        /// </summary>
        /// <param name="sender">
        /// The object that raised the event (typically the timer).
        /// </param>
        /// <param name="e">
        /// Event arguments containing timer information.
        /// </param>
        public void timerUpdate_Tick(object sender, EventArgs e)
        {
            if (IsCopyProcessing)
                return;

            // Only the first stream is read. Position comes from the mixer, while length comes
            // from the channel itself.
            int handle = soundPlayer.Streams[0];

            pos = elvezo.Services.bassmix.BASS_Mixer_ChannelGetPosition(handle, elvezo.Services.bass.BASS_POS_BYTE);
            if (IsHttp && isDownloading)
            {
                // While an HTTP source is still downloading, the stream length would only cover
                // the bytes received so far. The estimate from the selected item's metadata is
                // used instead, so remaining time reflects the whole file.
                len = GetSelectedFileLengthInBytes();
            }
            else
            {
                len = elvezo.Services.bass.BASS_ChannelGetLength(handle, elvezo.Services.bass.BASS_POS_BYTE);
            }

            //this is for looping
            bool bDirection = elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsDirection;
            // Rewinds only on an exact byte match at the end in forward mode. Reverse playback
            // ends at 0 instead, so that case is left alone.
            if (pos == len && !bDirection) // End of regular playback when not in reverse mode
            {
                soundPlayer.SetPosition(0);
                pos = 0;
            }

            // The conversion uses the handle's own format. In the download case, len is a 16-bit
            // estimate, so the duration is only as accurate as that assumption.
            double FullDuration = elvezo.Services.bass.BASS_ChannelBytes2Seconds(handle, len);
            double elapsedtime = elvezo.Services.bass.BASS_ChannelBytes2Seconds(handle, pos);
            double remainingtime = FullDuration - elapsedtime;

            // Skips scheduling while a previous play-head draw is still running, so ticks do not
            // queue up redraws on the UI thread.
            if (!elvezo.ViewModels.Tools.WaveformViewModel.Instance.m_runningDrawPlayHead)
            {
                System.Reactive.Concurrency.Scheduler.Schedule(ReactiveUI.RxApp.MainThreadScheduler, () => DrawPlayHead());
            }

            // Display work is marshalled to the UI thread because the timer callback may fire on
            // another thread. elapsedtime is captured, and the record branch reassigns it inside
            // the lambda.
            if (Un4seen.Bass.Bass.BASS_ChannelIsActive(soundPlayer.Streams[0]) == Un4seen.Bass.BASSActive.BASS_ACTIVE_PLAYING)
            {
                System.Reactive.Concurrency.Scheduler.Schedule(ReactiveUI.RxApp.MainThreadScheduler, () =>
                {
                    // While the pitch ball is being dragged, playback times are frozen. Recording
                    // takes priority over this check and uses wall-clock time.
                    if (!elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsRecord && !bPitchBallEngaged)
                    {
                        try
                        {
                            // Don't update TimeDisplay when IsSmartLoop is true
                            // In SmartLoop mode, TimeDisplay is updated in OnLoopCallbackProc based on loop count
                            // Updating TimeDisplay here would overwrite loop count with elapsed time
                            if (!elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsSmartLoop && IsRangeSecondsValue(elapsedtime))
                            {
                                // FixTimespan output is passed as a format argument. The
                                // "{0:0:#0.00}" pattern only applies if the value is numeric.
                                elvezo.ViewModels.Tools.InfoStripViewModel.Instance.TimeDisplay = string.Format("{0:0:#0.00}", Un4seen.Bass.Utils.FixTimespan(elapsedtime, "HHMMSSFF"));
                            }
                            // When timecode display is on, the timecode offset overwrites the
                            // elapsed time just written. This happens even in SmartLoop mode.
                            if (dTimeCode != 0 && elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsTC)
                            {
                                if (IsRangeSecondsValue(dTimeCode + elapsedtime))
                                {
                                    elvezo.ViewModels.Tools.InfoStripViewModel.Instance.TimeDisplay = string.Format("{0:0:#0.00}", Un4seen.Bass.Utils.FixTimespan((dTimeCode + elapsedtime), "HHMMSSFF"));
                                }
                            }
                            // TimeRemaining always shows actual remaining time, even in SmartLoop mode
                            if (IsRangeSecondsValue(remainingtime))
                            {
                                elvezo.ViewModels.Tools.InfoStripViewModel.Instance.TimeRemaining = string.Format("{0:#0.00}", Un4seen.Bass.Utils.FixTimespan(remainingtime, "MMSSF"));
                            }
                        }
                        catch { }
                    }
                    else if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsRecord)
                    {
                        // Recording time is measured from recordStartTime by wall clock, not from
                        // the stream position.
                        elapsedtime = (DateTime.Now - recordStartTime).TotalSeconds;
                        if (IsRangeSecondsValue(elapsedtime))
                        {
                            elvezo.ViewModels.Tools.InfoStripViewModel.Instance.TimeDisplay = string.Format("{0:0:#0.00}", Un4seen.Bass.Utils.FixTimespan(elapsedtime, "HHMMSSFF"));
                        }
                    }
                });
            }

            // Checked separately from the playing branch, so in one tick at most one of the two
            // applies. Other states, such as paused, update nothing here.
            if (Un4seen.Bass.Bass.BASS_ChannelIsActive(soundPlayer.Streams[0]) == Un4seen.Bass.BASSActive.BASS_ACTIVE_STOPPED) // stopped or never played
            {
                // Re-reads the position because the earlier end-of-playback rewind may already
                // have set it to 0.
                pos = elvezo.Services.bassmix.BASS_Mixer_ChannelGetPosition(soundPlayer.Streams[0], elvezo.Services.bass.BASS_POS_BYTE);
                long len2 = elvezo.Services.bass.BASS_ChannelGetLength(soundPlayer.Streams[0], elvezo.Services.bass.BASS_POS_BYTE);

                System.Reactive.Concurrency.Scheduler.Schedule(ReactiveUI.RxApp.MainThreadScheduler, () =>
                {
                    // Shown immediately, and then set again in the second scheduled block unless
                    // recording is in progress.
                    elvezo.ViewModels.Tools.InfoStripViewModel.Instance.TimeRemaining = "Stopped";
                });

                // Only reset position to 0 if IsSmartLoop is active (for looping behavior)
                // Otherwise, let the file play through naturally
                soundPlayer.ZeroMeters();
                // Only acts when stopped at the very start or the very end. A stop in the middle
                // keeps both the position and the pause position.
                if (pos == 0 || pos == len2)
                {
                    if (elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsSmartLoop)
                    {
                        soundPlayer.SetPosition(0);
                    }
                    // Always reset pause position to 0 when stopped at end or at beginning
                    soundPlayer._PausePos = 0;
                }

                System.Reactive.Concurrency.Scheduler.Schedule(ReactiveUI.RxApp.MainThreadScheduler, () =>
                {
                    soundPlayer.ZeroMeters();

                    if (!elvezo.ViewModels.Tools.InfoStripViewModel.Instance.IsRecord)
                    {
                        elvezo.ViewModels.Tools.InfoStripViewModel.Instance.TimeRemaining = "Stopped";
                    }
                    else
                    {
                        double recordElapsedTime = (DateTime.Now - recordStartTime).TotalSeconds;
                        if (IsRangeSecondsValue(recordElapsedTime))
                        {
                            // Uses the "MMSSFF" format here, while the playing branch uses
                            // "HHMMSSFF" for the same recording time.
                            elvezo.ViewModels.Tools.InfoStripViewModel.Instance.TimeDisplay = string.Format("{0:#0.00}", Un4seen.Bass.Utils.FixTimespan(recordElapsedTime, "MMSSFF"));
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Check have a key is pressed and tied to view model.
        /// </summary>
        /// <param name="key"> Key down event. </param>
        public bool IsKeyDown(Avalonia.Input.Key key)
        {
            // Compares only with the single most recent key-down. Held or earlier keys are not
            // tracked.
            return key == elvezo.Models.Utils.LastKeyDown;
        }
        /// <summary>
        /// Update the in/out markers in waveform displayed.
        /// </summary>
        public void UpdateMrkInOutYellow()
        {
            /************* Left yellow in marker *************/
            if (elvezo.ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible && elvezo.ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowVisible)
            {
                double InSeconds = elvezo.Models.Utils.ConvertStringToRangeTime(elvezo.ViewModels.Tools.InfoStripViewModel.Instance.StartSec);
                double OutSeconds = elvezo.Models.Utils.ConvertStringToRangeTime(elvezo.ViewModels.Tools.InfoStripViewModel.Instance.EndSec);
                // When no stream is loaded but the waveform came from an extraction, a stream is
                // opened first. Without it, the seconds-to-bytes conversions below would use
                // handle 0.
                bool bNeedToExtractTemporaryPlaybackFile = (elvezo.Services.SoundPlayer.Instance.Streams[0] == 0 && elvezo.ViewModels.Tools.WaveformViewModel.Instance.IsExtracted == true); // Standard waveform viewer path.

                // Standard WaveForms Mapping
                if (bNeedToExtractTemporaryPlaybackFile)
                {
                    elvezo.ViewModels.Documents.SoundViewModel _SoundViewModel = GetFileInfo();
                    // GetFileInfo must return a non-null item here; its full path is opened for
                    // playback.
                    elvezo.Services.SoundPlayer.Instance.SetupPlayStream(_SoundViewModel.sFullPath);
                }

                // Uses Streams[0] after the setup above, because SetupPlayStream is expected to
                // replace handle 0.
                long YellowMarkerOutLeft = Un4seen.Bass.Bass.BASS_ChannelSeconds2Bytes(elvezo.Services.SoundPlayer.Instance.Streams[0], InSeconds);
                long YellowMarkerOutRight = Un4seen.Bass.Bass.BASS_ChannelSeconds2Bytes(elvezo.Services.SoundPlayer.Instance.Streams[0], OutSeconds);

                // Standard WaveForms Mapping
                double finalImageWidth = elvezo.WPFSoundVisualizationLib.WaveformTimeline.Instance.Width - 1;
                // Maps bytes to pixels, assuming 2 bytes per sample unit of TotalSampleCount.
                // Example: 441000 bytes out of 220500 samples (441000 bytes) at a width of 800
                // lands at 800 px.
                double currentYellowMarkerLeft = YellowMarkerOutLeft / (MyWaveForm.Instance.TotalSampleCount * 2d) * finalImageWidth;
                double currentYellowMarkerRight = YellowMarkerOutRight / (MyWaveForm.Instance.TotalSampleCount * 2d) * finalImageWidth;
                // Negative results from a failed conversion (−1) are clamped to the left edge.
                // Values past the right edge are not clamped.
                if (currentYellowMarkerLeft < 0) { currentYellowMarkerLeft = 0; }
                if (currentYellowMarkerRight < 0) { currentYellowMarkerRight = 0; }
                
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowMargin = new Avalonia.Thickness((int)currentYellowMarkerLeft, 0, 0, 0);
                // The out marker is shifted left by its offset so that its visual edge sits on the
                // out point.
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowMargin = new Avalonia.Thickness((int)currentYellowMarkerRight - elvezo.ViewModels.Tools.WaveformViewModel.Instance.mrkOutYellowMarginOffset, 0, 0, 0);
                // When in and out land on the same pixel, the in marker is hidden. This also makes
                // the outer visibility check fail on later calls until it is shown again.
                if (currentYellowMarkerLeft == currentYellowMarkerRight)
                {
                    elvezo.ViewModels.Tools.WaveformViewModel.Instance.mrkInYellowVisible = false;
                }

                /************* Highlight *************/
                double ExtractPanelHeight = 0;
                // The string comparison is case-sensitive, so only exactly "Top" shifts the
                // highlight.
                if (_WaveformOption.ExtractButtons.Equals("Top")) // If extract buttons on top, we need move highlight/selection rectanglres down so to not highlight extract buttons...
                {
                    ExtractPanelHeight = elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractPanelHeight;
                }

                // Standard WaveForms Mapping
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionHighlightMargin  = new Avalonia.Thickness(currentYellowMarkerLeft, (25 + ExtractPanelHeight), 0, 0);
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionRangeMargin      = new Avalonia.Thickness(currentYellowMarkerLeft, (25 + ExtractPanelHeight), 0, 0);
                // The width goes negative if the out point is before the in point. Nothing here
                // orders them.
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionHighlightWidth   = currentYellowMarkerRight - currentYellowMarkerLeft;
                // The height subtracts extractPanelHeight whether or not the buttons are on top,
                // and subtracts 4 more for spacing.
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionHighlightHeight  = elvezo.WPFSoundVisualizationLib.WaveformTimeline.Instance.Height - elvezo.ViewModels.Tools.WaveformViewModel.Instance.timelineBarHeight - elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractPanelHeight - 4;
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionRangeWidth       = currentYellowMarkerRight - currentYellowMarkerLeft;
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionRangeHeight      = elvezo.WPFSoundVisualizationLib.WaveformTimeline.Instance.Height - elvezo.ViewModels.Tools.WaveformViewModel.Instance.timelineBarHeight - elvezo.ViewModels.Tools.WaveformViewModel.Instance.extractPanelHeight - 4;

                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionHighlightBackground  = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(246, 246, 46), 1);
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionHighlightOpacity     = 0.05;
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionHighlightVisible     = true;
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionRangeVisible         = true;
                elvezo.ViewModels.Tools.WaveformViewModel.Instance.selectionRangeOpacity         = 0.2;
            }
        }
    }
}

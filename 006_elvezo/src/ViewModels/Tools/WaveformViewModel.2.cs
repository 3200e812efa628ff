/*
 * Loads a sampler slot's audio into the shared waveform engine and exposes the bindable state for
 * the waveform tool's button panels, menus and options. The sampler loader tints the engine with
 * the slot color and opens the file. It then places a trigger marker at the start unless a marked
 * range or an existing trigger is present. Most option properties hand the value to
 * WaveformOptionViewModel.Instance when it exists and only write the backing option object
 * themselves when it does not. Menu-related properties mirror their flag onto menu items, the main
 * menu service and key bindings, and several getters hide features below a given product version.
 */
using Avalonia;
using Avalonia.Layout;
using elvezo.Helper;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using elvezo.ViewModels.Options;
using elvezo.Model.Enum;
using Dock.Model.Mvvm.Controls;
using FluentAvalonia.UI.Controls;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
namespace elvezo.ViewModels.Tools
{
    public partial class WaveformViewModel : Tool
    {
        // Sampler Bank loading method
        public void LoadWaveformForSamplerSlot(int slotIndex, string filePath, Avalonia.Media.Color slotColor)
        {
            // A null, empty or missing path is logged and the method returns before touching the
            // engine, so the previous color, waveform and trigger marker stay as they were.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            {
                Utils.DeepLogWrite($"WaveformViewModel: Cannot load waveform for slot {slotIndex} - file not found: {filePath}");
                return;
            }

            // Any exception from the engine or the marker update is logged and swallowed, so the
            // caller gets no sign that loading failed.
            try
            {
                // Set the waveform color to match the slot color
                elvezo.WPFSoundVisualizationLib.WaveformEngine.Instance.SetColorFromSlot(slotColor);
                
                // Load the audio file for waveform display
                elvezo.WPFSoundVisualizationLib.WaveformEngine.Instance.OpenFile(
                    filePath, 
                    false,
                    false,
                    elvezo.Models.elvezoOptions.Instance.WaveformOption.IsAutoGainWavefrom,
                    true // Sampler mode flag
                );
                
                // AUTO-PLACE TRIGGER MARKER at position 0 (start of file) when loading sample
                // BUT skip if user has a yellow range (Mark Start + Mark End) set
                // Yellow range = explicit playback region, auto-trigger would conflict
                bool hasYellowRange = (_rangeStart >= 0 && _rangeEnd > _rangeStart);
                // hasYellowRange needs a non-negative start and an end strictly past it, so start
                // 2 with end 2 counts as no range and the trigger is placed. An already visible
                // trigger is left where it is, so reloading a slot keeps a user-placed trigger.
                if (!mrkTriggerVisible && !hasYellowRange)
                {
                    mrkTriggerVisible = true;
                    // This margin is set together with the pause position on the next line, so the
                    // drawn marker and the playback start both refer to the start of the file.
                    mrkTriggerMargin = new Avalonia.Thickness(-11.75, 0, 0, 0);
                    Services.SoundPlayer.Instance._PausePos = 0; // Start playback from position 0
                    Utils.DeepLogWrite($"WaveformViewModel: Auto-placed trigger marker at position 0 for slot {slotIndex}");
                }
                else if (hasYellowRange)
                {
                    Utils.DeepLogWrite($"WaveformViewModel: Yellow range exists, skipping auto-trigger placement for slot {slotIndex}");
                }
                else
                {
                    Utils.DeepLogWrite($"WaveformViewModel: Trigger marker already visible (user-placed), keeping current position for slot {slotIndex}");
                }
                Utils.DeepLogWrite($"WaveformViewModel: Loaded waveform for sampler slot {slotIndex}: {System.IO.Path.GetFileName(filePath)}");
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"WaveformViewModel: Error loading waveform for slot {slotIndex}: {ex.Message}");
            }
        }
        /// <summary>
        /// Stacked extraction shows the channel panel only if the channel buttons are also enabled.
        /// Turning stacking off always hides the panel. The panel flag is changed before
        /// _IsStackExtract, so its change notification fires first.
        /// </summary>
        public bool IsStackExtract
        {
            get => _IsStackExtract;
            set
            {
                if (value == true)
                {
                    if (bShowExtractChanBtns)
                    {
                       bShowExtractChans = true;
                    }
                    else
                    {
                       bShowExtractChans = false;
                    }
                }
                else
                {
                            bShowExtractChans = false;
                }
                SetProperty(ref _IsStackExtract, value);
            }
        }
        /// <summary>
        /// Disabling the channel buttons hides the panel, but enabling them does not show it again.
        /// IsStackExtract has to be set afterwards to reveal the panel.
        /// </summary>
        public bool bShowExtractChanBtns
        {
            get => _bShowExtractChanBtns;
            set
            {
                if (value == false)
                {
                           bShowExtractChans = false;
                }
                SetProperty(ref _bShowExtractChanBtns, value);
            }
        }
        public bool bShowSaveBtns
        {
            get => _bShowSaveBtns;
            set
            {
                SetProperty(ref _bShowSaveBtns, value);
            }
        }
        public bool IsRectCloudProgressVisible
        {
            get => _IsRectCloudProgressVisible;
            set => SetProperty(ref _IsRectCloudProgressVisible, value);
        }
        public double RectCloudProgressWidth
        {
            get => _RectCloudProgressWidth;
            set => SetProperty(ref _RectCloudProgressWidth, value);
        }
        public bool IsVisibleStrataIcon
        {
            get => _IsVisibleStrataIcon;
            set => SetProperty(ref _IsVisibleStrataIcon, value);

        }
        public bool IsWaveformVisible
        {
            get => _IsWaveformVisible;
            set => SetProperty(ref _IsWaveformVisible, value);
        }
        public bool IsCloudLoading
        {
            get => _isCloudLoading;

            set => SetProperty(ref _isCloudLoading, value);
        }
        public string CloudLoadingText
        {
            get => _cloudLoadingText;
            set
            {
                SetProperty(ref _cloudLoadingText, value);
            }
        }

        // Menu command for opening Reaper project files - can be used for buttons, context menu, or key bindings
        public ICommand OpenReaperProjectCommand { get; set; }

        /// <summary>
        /// Shapes the edit and save button groups so they look joined or separate, with value
        /// meaning the edit buttons are shown. Both collections must exist, or nothing changes. Any
        /// exception inside is swallowed, which leaves the buttons in whatever state they had
        /// reached.
        /// </summary>
        public void SetButtonRadius(bool value)
        {
            if(editBtns == null || saveBtns == null)
            {
                return;
            }
            try
            {
                var extractButtonsLocation = elvezoOptions.Instance.WaveformOption.ExtractButtons;
                // Only "Top" and "Bottom" change the edit panel margin. Any other location string
                // leaves the margin as it was.
                bool ButtonsAtTop = extractButtonsLocation.Equals("Top");
                bool ButtonsAtBottom = extractButtonsLocation.Equals("Bottom");
                bool editBtnsCheck = (editBtns.Count > 0);
                bool saveBtnsCheck = (saveBtns.Count > 0);
                // Edit and save buttons are both shown. When both lists have items, the touching
                // corners are squared and the edit button gets a 1-unit right border as a divider.
                if (value && bShowSaveBtns)
                {
                    if (editBtnsCheck && saveBtnsCheck)
                    {
                        // Index 1 is the second edit button, so this branch relies on editBtns
                        // holding at least two items.
                        var editButton = editBtns[1];
                        editButton.saveBtnRadius = new CornerRadius(0, 0, 0, 0);
                        editButton.BorderThickness = new Thickness(0, 0, 1, 0);
                        saveBtns[0].saveBtnRadius = new CornerRadius(0, 0, 0, 0);
                        if (ButtonsAtTop)
                        {
                            // The two-value Thickness sets horizontal then vertical. With save
                            // buttons beside it the edit panel gets no side margin, and the
                            // vertical 20.5 or 3 depends on the top or bottom placement.
                            Instance.editBtnPanelMargin = new Thickness(0, 20.5);
                        }
                        else if (ButtonsAtBottom)
                        {
                            Instance.editBtnPanelMargin = new Thickness(0, 3);
                        }
                    }
                    else
                    {
                        // If either list is empty, the divider border is removed instead.
                        editBtns[1].BorderThickness = new Thickness(0, 0, 0, 0);
                    }
                }
                else if (value)
                {
                    if (editBtnsCheck)
                    {
                        var editButton = editBtns[1];
                        editButton.saveBtnRadius = new CornerRadius(0, 6, 6, 0);
                        editButton.BorderThickness = new Thickness(0, 0, 0, 0);
                        if (ButtonsAtTop)
                        {
                            Instance.editBtnPanelMargin = new Thickness(6, 20.5);
                        }
                        else if (ButtonsAtBottom)
                        {
                            Instance.editBtnPanelMargin = new Thickness(6, 3);
                        }

                    }
                }
                else if (bShowSaveBtns)
                {
                    if (saveBtnsCheck)
                    {
                        saveBtns[0].saveBtnRadius = new CornerRadius(6, 0, 0, 6);
                    }
                }
            }
            catch(Exception) 
            {
            }
        }
        /// <summary>
        /// The getter reports false in any version other than Pro, whatever was stored. The setter
        /// still stores the value and passes the raw value, not the gated one, to SetButtonRadius.
        /// </summary>
        public bool bShowEditBtns
        {
            get
            {
 			if(MainWindowViewModel.Instance.Version != VersionControl.Pro)
            	{
             		return false;
            	}
			return _bShowEditBtns; 
			}
            set
            {
                SetProperty(ref _bShowEditBtns, value);
               SetButtonRadius(value);
            }
        }
        public VerticalAlignment extractChanBtnPanelAlignment
        {
            get => _extractChanBtnPanelAlignment;
            set
            {
                SetProperty(ref _extractChanBtnPanelAlignment, value);
            }
        }
        public Thickness extractChanBtnPanelMargin
        {
            get => _extractChanBtnPanelMargin;
            set
            {
                SetProperty(ref _extractChanBtnPanelMargin, value);
            }
        }
        public Thickness saveBtnPanelMargin
        {
            get => _saveBtnPanelMargin;
            set
            {
                SetProperty(ref _saveBtnPanelMargin, value);
            }
        }
        public Thickness editBtnPanelMargin
        {
            get => _editBtnPanelMargin;
            set
            {
                SetProperty(ref _editBtnPanelMargin, value);
            }
        }
        public int extractChanBtnPanelHeight
        {
            get => _extractChanBtnPanelHeight;
            set
            {
                SetProperty(ref _extractChanBtnPanelHeight, value);
            }
        }
        public bool bShowExtractChans
        {
            get => _bShowExtractChans;
            set => SetProperty(ref _bShowExtractChans, value);
        }
        public ObservableCollection<ExtractChanButtonModel> extractChanBtns
        {
            get => _extractChanBtns;
            set => SetProperty(ref _extractChanBtns, value);
        }
        public ObservableCollection<ExtractChanModel> extractedChans
        {
            get => _extractedChans;
            set => SetProperty(ref _extractedChans, value);
        }
        
        public ObservableCollection<SaveButtonModel> saveBtns
        {
            get => _saveBtns;
            set => SetProperty(ref _saveBtns, value);
        }
        
        public ObservableCollection<SaveButtonModel> editBtns
        {
            get => _editBtns;
            set => SetProperty(ref _editBtns, value);
        }

        /// <summary>
        /// The setter raises no change notification of its own. When the options view model exists
        /// the value goes only to it, otherwise it is written straight into _WaveformOption.
        /// </summary>
        public bool IsDisableZoom
        {
            get => _WaveformOption.IsDisableWaveformZoom;
            set
            {
                if(WaveformOptionViewModel.Instance != null)
                {
                     WaveformOptionViewModel.Instance.IsDisableZoom = value;
                    return;
                }
                _WaveformOption.IsDisableWaveformZoom = value;
            }
        }
        /// <summary>
        /// The order of precedence is the options view model first, then MarkersViewModel, and only
        /// when neither exists the option field directly.
        /// </summary>
        public bool IsAutoWrite
        {
            get => _WaveformOption.IsAutoWrite;
            set
            {
                if (WaveformOptionViewModel.Instance != null)
                {
                    WaveformOptionViewModel.Instance.IsAutoWrite = value;
                    return;
                }
                if (MarkersViewModel.Instance != null)
                {
                    MarkersViewModel.Instance.IsAutoWrite = value;
                }
                else
                {
                    _WaveformOption.IsAutoWrite = value;
                }
            }
        }
        /// <summary>
        /// The getter reads the global options singleton. Unlike the setters above, this one does
        /// not return after forwarding, so HideMarkers and the grid update always run.
        /// </summary>
        public bool IsHideMarkers
        {
            get => elvezoOptions.Instance.WaveformOption.IsHideMarkers;
            set
            {
                if (WaveformOptionViewModel.Instance != null)
                {
                    WaveformOptionViewModel.Instance.IsHideMarkers = value;
                }
                else
                {
                    elvezoOptions.Instance.WaveformOption.IsHideMarkers = value;
                }

                Instance.HideMarkers(value);
		
                // Hidden markers make the marker grid dimmed to 0.3 opacity and read-only, and
                // showing them restores opacity 1 and editing. Without a MarkersViewModel the same
                // values go into MainOption so they apply later.
                if (MarkersViewModel.Instance != null)
                {
		    if(value == true)
		    {
                    MarkersViewModel.Instance.MarkerGridOpacity = 0.3;
                    MarkersViewModel.Instance.IsMarkerGridReadOnly = true;
		    }
		   else
		   {
                    MarkersViewModel.Instance.MarkerGridOpacity = 1;
                    MarkersViewModel.Instance.IsMarkerGridReadOnly = false;
		   }
                }
                else
                {
		    if(value == true)
		    {
                    	elvezoOptions.Instance.MainOption.MarkerGridOpacity = 0.3;
                    	elvezoOptions.Instance.MainOption.IsMarkerGridReadOnly = true;
		    }
		    else
		    {
                    	elvezoOptions.Instance.MainOption.MarkerGridOpacity = 1;
                    	elvezoOptions.Instance.MainOption.IsMarkerGridReadOnly = false;
		    }
                }
            }
        }
        public bool IsUseCaching
        {
            get => _WaveformOption.IsUseWaveformCaching;
            set
            {
                if (WaveformOptionViewModel.Instance != null)
                {
                    WaveformOptionViewModel.Instance.IsUseCaching = value;
                    return;
                }
                // Passing the option member by ref requires IsUseWaveformCaching to be a field.
                // This is the only option setter here that raises change notification from this
                // view model.
                SetProperty(ref _WaveformOption.IsUseWaveformCaching, value);
            }
        }
        /// <summary>
        /// The setter raises no change notification itself. The value goes to the options view
        /// model when present, otherwise into _WaveformOption, which the sampler loader does not
        /// read.
        /// </summary>
        public bool IsAutoGain
        {
            get => _WaveformOption.IsAutoGainWavefrom;
            set
            {
                if (WaveformOptionViewModel.Instance != null)
                {
                    WaveformOptionViewModel.Instance.IsAutoGain = value;
                    return;
                }
                else
                {
                    _WaveformOption.IsAutoGainWavefrom = value;
                }
            }
        }
        
        // Skip Silence toggle option
        public bool IsSkipSilenceEnabled
        {
            get => _WaveformOption.IsSkipSilenceEnabled;
            set
            {
                if (WaveformOptionViewModel.Instance != null)
                {
                    WaveformOptionViewModel.Instance.IsSkipSilenceEnabled = value;
                    return;
                }
                else
                {
                    _WaveformOption.IsSkipSilenceEnabled = value;
                }
            }
        }
        /// <summary>
        /// One flag enables the two context-menu entries, the matching main-menu actions and the
        /// native menu item through the key binding service, keeping all three places in step.
        /// </summary>
        public bool IsMnuTrimFileActive
        {
            get => _IsMnuTrimFileActive;
            set
            {
                SetProperty(ref _IsMnuTrimFileActive, value);
                DelSelectedRegionMenu.IsEnabled = value;
                TrimToSelectionMenu.IsEnabled = value;
                MenuBinding.MainMenuService.Instance.Action_Waveform_Delete_Selected_Region.IsEnabled = value;
                MenuBinding.MainMenuService.Instance.Action_Waveform_Trim_File_Destructively.IsEnabled = value;
                MainWindowViewModel.Instance.KeyBindingService.EnableNativeWaveformOptionMenuItem(value);
            }
        }
        public bool IsMnuEditVisible
        {
            // The getter is false outside Pro, but the setter shows or hides the menu items with
            // the raw value, so the items can be visible while the property reads false.
            get { if (MainWindowViewModel.Instance.Version != VersionControl.Pro) { return false; } return _IsMnuEditVisible; }
            set
            {
                SetProperty(ref _IsMnuEditVisible, value);
                DelSelectedRegionMenu.IsVisible = value;
                TrimToSelectionMenu.IsVisible = value;
                ExtraMenu.IsVisible = value;
                SaveFileAsMenu.IsVisible = value;

            }
        }
        public bool IsMnuAddMarkerVisible
        {
            // The version check compares enum values, so any version ordered at or above Light
            // passes. The setter toggles the add-marker and reverse-file items together.
            get { if (MainWindowViewModel.Instance.Version < VersionControl.Light) { return false; } return _IsMnuAddMarkerVisible; }
            set
            {
                SetProperty(ref _IsMnuAddMarkerVisible, value); AddMarkerMenu.IsVisible = value;
                ReverseFileMenu.IsVisible = value;

            }
        }

        /// <summary>
        /// Shares ExtraMenu with IsMnuEditVisible and TxtOverwriteBtn. This property sets only the
        /// item's enabled state, while those set its visibility and text.
        /// </summary>
        public bool IsMnuOverwriteEditActive
        {
            get => _IsMnuOverwriteEditActive;
            set
            {
                SetProperty(ref _IsMnuOverwriteEditActive, value);
                ExtraMenu.IsEnabled = value;
            }
        }
        /// <summary>
        /// The button text is copied into ExtraMenu so the menu entry shows the same wording as the
        /// overwrite button.
        /// </summary>
        public string TxtOverwriteBtn
        {
            get => _TxtOverwriteBtn;
            set
            {
                SetProperty(ref _TxtOverwriteBtn, value);
                ExtraMenu.Text = value;
            }
        }

        public ObservableCollection<MenuFlyoutItemBase> ContextMenu
        {
            get => _ContextMenu;
            set => SetProperty(ref _ContextMenu, value);

        }
        /// <summary>
        /// The skip-silence menu item is shown for Light and higher versions. When the item is null
        /// the call does nothing, and there is no later update unless this method is called again.
        /// </summary>
        public void UpdateVersion(VersionControl version)
        {
        	if(SkipSilenceMenu != null)
        	{
        	    SkipSilenceMenu.IsVisible = version >= VersionControl.Light;
        	}
        }
    }
}

/*
 * Handles a destructive edit that removes a selected waveform region from the current sound, along
 * with several UI handlers: pitch by mouse wheel, search blocks, waveform option toggles, detail
 * panels, layouts and delete actions. It also checks licenses at startup, shows the license window
 * and walks the dock layout to find tool docks. DelSelectedRegion reads selection and zoom state
 * from the shared WaveformViewModel singleton. It appends one entry per cut to that singleton's
 * history lists, writes a new audio file without the cut regions, and reloads playback and the
 * waveform from that file. CheckLicense either opens the license window or logs the license files
 * and validates them through LicenseWindowViewModel.FirstCheckLicense. ShowLicenseWindow attaches
 * a close handler that calls WindowClose 1.5 seconds later when no license was activated.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.License;
using elvezo.Model.Enum;
using elvezo.Models.Tools;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using elvezo.Views;
using elvezo.WPFSoundVisualizationLib;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Timers;
using static elvezo.Helper.Utils;

namespace elvezo.ViewModels
{
    public partial class MainWindowViewModel : ReactiveObject
    {
        #region DelSelectedRegion()

        /// <summary>
        /// Cuts the selected pixel range, or the zoomed range, out of the current sound. It records
        /// the cut in the WaveformViewModel history lists, writes a new file without all recorded
        /// cuts and reloads player and waveform from that file. It returns without changes when a
        /// marker removal is pending, there is no selection or zoom, no sound is selected, 20
        /// revisions already exist, a merged temp file is missing, destructive editing is denied,
        /// an import is running, or the waveform has no compressed points.
        /// </summary>
        public void DelSelectedRegion()
        {
            DeepLogWrite("DelSelectedRegion: ENTERED");
            // A pending marker removal consumes this call; the flag is reset so the next delete
            // call goes on to the region logic.
            if (WaveformViewModel.Instance.bRemoveMarker)
            {
                WaveformViewModel.Instance.bRemoveMarker = false;
                return;
            }

            //remove selected region now

            if (WaveformViewModel.Instance.selectionRangeVisible == false && WaveformViewModel.Instance._zoomed == false)
            {
                // With neither a visible selection nor a zoom there is no region to cut, so only a
                // hint about the record and file delete shortcuts for the current tab is shown.
                // Tabs not listed get no message.
                switch (TabState)
                {
                    case TabStateEnum.Search:
                        Utils.ShowMessage(LogEventType.Warning, "Delete Selected Record(s)?",
                                    "Use (" + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") + "+DEL) to Delete Records..." + "\r\nOR Use (" + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") + "+Shift+DEL) to Delete Files on Disk also Permanently.");
                        break;
                    case TabStateEnum.TagList:
                        Utils.ShowMessage(LogEventType.Warning, "Delete Selected Record(s)?",
                                    "Use (" + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") + "+DEL) to Delete Taglist Records..." + "\r\nOR Use (" + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") + "+Shift+DEL) to Delete Files on Disk Permanently.");
                        break;
                    case TabStateEnum.Archive:
                        Utils.ShowMessage(LogEventType.Warning, "Delete Selected Record(s)?",
                                    "Use (" + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") + "+Shift+DEL) to Delete Files Permanently.");
                        break;
                }

                return;
            }

            SoundViewModel soundVM = null;

            soundVM = this.SelectedSound;

            if (soundVM == null)
            {
                return;
            }

            // revisionList gets one entry per completed cut, so at 20 entries further cuts are
            // refused with a warning.
            if (WaveformViewModel.Instance.revisionList.Count >= 20)
            {
                Utils.ShowMessage(LogEventType.Warning, "20+ times Destructive Editing NOT Allowed",
                "Can't Trim Destructively or Delete Selected Region more than 20 times.");
                return;
            }

            string fullPath = soundVM.sFullPath;

            // Handle merged waveform - use temp extracted file if it exists
            if (WaveformViewModel.Instance.IsMerged && strTempExtractedFile != "")
            {
                fullPath = Path.Combine(appDataTemp, strTempExtractedFile);
                // A missing extracted temp file ends the call silently, before any state is
                // touched.
                if (!File.Exists(fullPath))
                {
                    return;
                }
            }

            if (DestructiveDenied() == true)
            {

                return;

            }

            try
            {

                // Cutting is only done for non-split playback; split files only get the "NOT
                // Allowed for Split Files" mark in the else branch.
                if (!soundPlayer._IsSplitFiles)
                {
                    if (IsDBProcessing(false) == true)
                    {
                        Utils.ShowMessage(LogEventType.Warning, "Destructive Editing NOT Allowed while Importing:",
                        "Try again once it's completed.  8)");

                        return;
                    }


                    if (isRegionSelected)
                    {
                        isRegionSelected = false;
                    }

                    // oldScale is captured only before the first cut (empty revision list), so
                    // later cuts keep the scale of the unedited waveform rather than an already
                    // cut one.
                    if (WaveformViewModel.Instance.revisionList.Count == 0)
                    {
                        if (MyWaveForm.Instance.Scales != null)
                        {
                            oldScale = MyWaveForm.Instance.Scales[0]; //keep the original to the zoom back to
                        }
                    }

                    // All selection, marker, playhead and trigger overlays are hidden here, before
                    // the waveform is replaced, because their pixel positions belong to the
                    // waveform as it was before the cut.
                    WaveformViewModel.Instance.selectionRangeVisible = false;
                    WaveformViewModel.Instance.selectionHighlightVisible = false;
                    WaveformViewModel.Instance.mrkOutYellowVisible = false;
                    WaveformViewModel.Instance.mrkInYellowVisible = false;
                    WaveformViewModel.Instance.mrkInVisible = false;
                    WaveformViewModel.Instance.mrkOutVisible = false;

                    WaveformViewModel.Instance.IsmrkStartVisible = false;
                    WaveformViewModel.Instance.IsmrkEndVisible = false;
                    WaveformViewModel.Instance.mrkPlayHeadVisible = false;
                    WaveformViewModel.Instance.mrkTriggerVisible = false;

                    double regionStart = -1;
                    double regionEnd = -1;
                    // Without compressed points there is nothing to map pixels against; returning
                    // here leaves the overlays hidden but no history list changed.
                    if (MyWaveForm.Instance.CompressedPointCount <= 0)
                    {
                        return;
                    }

                    if (WaveformViewModel.Instance._zoomed)
                    {
                        // Convert sample indices to screen pixels for zoomed view
                        regionStart = ((double)WaveformViewModel.Instance._zoomStart) / MyWaveForm.Instance.CompressedPointCount * WaveformTimeline.Instance.Width;
                        // Both branches yield the region in waveform pixels. For example,
                        // _zoomStart 2500 of 10000 compressed points on an 800 px width gives 2500
                        // / 10000 * 800 = 200 px.
                        regionEnd = ((double)WaveformViewModel.Instance._zoomEnd) / MyWaveForm.Instance.CompressedPointCount * WaveformTimeline.Instance.Width;
                    }
                    else
                    {
                        // Unzoomed, the left margins of the yellow in and out markers are used
                        // directly as the pixel bounds of the cut.
                        regionStart = WaveformViewModel.Instance.mrkInYellowMargin.Left;
                        regionEnd = WaveformViewModel.Instance.mrkOutYellowMargin.Left;
                    }

                    // setting up regions for edited data to be deleted
                    // recording regions that will be deleted, 
                    // becuase Trim is a destructive action, it doesn't manipulate already-written values 
                    double waveformWidth = WaveformTimeline.Instance.Width;
                    // savedEditPos below is in the same units as streamLength. For example,
                    // regionStart 200 px on an 800 px width with streamLen 4,000,000 gives 200 /
                    // 800 * 4,000,000 = 1,000,000. It is computed from the length before the cut.
                    long streamLen = WaveformViewModel.Instance.streamLength;

                    // Calculate the stream position to restore after deletion.
                    // We use the region START (left edge of deleted area) so playback
                    // starts right before the deleted content joins with what follows.
                    long savedEditPos = (long)(regionStart / waveformWidth * streamLen);
                    DeepLogWrite($"DelSelectedRegion: regionStart={regionStart}, waveformWidth={waveformWidth}, streamLength={streamLen}, savedEditPos={savedEditPos}");

                    // includeMerged is fixed to false and passed to all four region helpers below,
                    // so they all work on the same basis.
                    bool includeMerged = false;

                    // GetGlobalIntervals is given the new pixel range and the cuts already in
                    // delRgnList. Its result replaces delRgnList and is also stored as the newest
                    // revision.
                    List<double> regions = GetGlobalIntervals(
                        regionStart, regionEnd, WaveformViewModel.Instance.delRgnList, includeMerged);
                    // A copy of the earlier cuts is kept so the failed-write branch can put
                    // delRgnList back exactly as it was.
                    List<double> prevDelRgnList = new List<double>(WaveformViewModel.Instance.delRgnList);


                    // totalFrames is samples divided by channels, e.g. 960,000 samples over 2
                    // channels gives 480,000 frames. After an earlier cut, the newest
                    // frameLengthList entry is used instead, so each cut is measured against the
                    // length left by the previous one.
                    long totalFrames = MyWaveForm.Instance.TotalSampleCount / MyWaveForm.Instance.ChannelNumber;
                    if (WaveformViewModel.Instance.frameLengthList.Count > 0)
                    {
                        totalFrames = WaveformViewModel.Instance.frameLengthList.Last();
                    }

                    // The list is cleared and refilled rather than reassigned, which keeps the
                    // same delRgnList instance in WaveformViewModel.
                    WaveformViewModel.Instance.delRgnList.Clear();
                    foreach (double adjustment in regions)
                    {
                        WaveformViewModel.Instance.delRgnList.Add(adjustment);
                    }

                    // revisionList, markerHistoryList and frameLengthList each get one entry per
                    // cut, and syncPointList does too when the sound has a nonzero sync point. The
                    // rollback below removes the last entry of each, so these adds must stay
                    // paired.
                    WaveformViewModel.Instance.revisionList.Add(regions);

                    // The marker positions computed for this cut are stored as one snapshot in
                    // markerHistoryList.
                    List<MarkerClass.MarkerStruct> markerStructs = GetAdjustedMarkers(regionStart, regionEnd, totalFrames, includeMerged);
                    WaveformViewModel.Instance.markerHistoryList.Add(markerStructs);



                    // A zero sync_point skips this add, and the rollback uses the same test, so
                    // syncPointList stays in step with the other history lists.
                    if (soundVM.sync_point != 0)
                    {
                        // Recalculate sync points based on actual delRgnList state
                        long adjusted = GetAdjustedSync(regionStart, regionEnd, totalFrames, includeMerged);
                        WaveformViewModel.Instance.syncPointList.Add(adjusted);
                    }

                    // The frame count left after this cut is appended so the next cut's
                    // totalFrames starts from it.
                    long currentTotalFrames = GetCurrentTotalFrames(regionStart, regionEnd, includeMerged);
                    WaveformViewModel.Instance.frameLengthList.Add(currentTotalFrames);

                    // Current extracted-channel entries are appended to extractedChansOld without
                    // clearing it first, so repeated cuts keep adding to that list.
                    foreach (ExtractChanModel ecm in WaveformViewModel.Instance.extractedChans)
                    {
                        this.extractedChansOld.Add(ecm);
                    }

                    // The previous cut's output file is deleted so only the newest one remains.
                    // The new file is built from fullPath and every cut in delRgnList, not from
                    // the earlier output.
                    if (File.Exists(this.sFileWithoutRegionName))
                    {
                        File.Delete(this.sFileWithoutRegionName);
                    }

                    // based on full length, and deleted regions, writes an output file
                    this.sFileWithoutRegionName = CreateFileWithoutOrFromRegion
                    (fullPath, WaveformViewModel.Instance.delRgnList,
                        (int)soundVM.sample_rate);
                    // An empty path means the file could not be written. The history entries added
                    // above are removed and delRgnList gets its earlier cuts back.
                    if (this.sFileWithoutRegionName.Length == 0)
                    {
                        WaveformViewModel.Instance.delRgnList.Clear();
                        WaveformViewModel.Instance.delRgnList.AddRange(prevDelRgnList);
                        // Rollback: the revision just added is the last element, so removing it
                        // with the marker, sync and frame-length entries returns all history lists
                        // to their sizes before this call.
                        List<double> removedRevision = WaveformViewModel.Instance.revisionList[
                            WaveformViewModel.Instance.revisionList.Count - 1];
                        WaveformViewModel.Instance.revisionList.Remove(removedRevision);
                        WaveformViewModel.Instance.markerHistoryList.RemoveAt(WaveformViewModel.Instance.markerHistoryList.Count - 1);
                        if (soundVM.sync_point != 0)
                            WaveformViewModel.Instance.syncPointList.RemoveAt(WaveformViewModel.Instance.syncPointList.Count - 1);
                        WaveformViewModel.Instance.frameLengthList.RemoveAt(WaveformViewModel.Instance.frameLengthList.Count - 1);
                        return;
                    }

                    // The auto-play setting is saved here and restored after the reload, so it is
                    // off while the new file is loaded.
                    bAutoPlayBefore = InfoStripViewModel.Instance.IsAutoPlay ? true : false;

                    // newSoundVM describes the cut file: folder and name come from the new path,
                    // and the other fields are copied from the current sound. For a merged
                    // waveform, channels is set to 1.
                    SoundViewModel newSoundVM = new SoundViewModel();
                    newSoundVM.sFolder = Path.GetDirectoryName(this.sFileWithoutRegionName);
                    newSoundVM.filename = Path.GetFileName(this.sFileWithoutRegionName);
                    newSoundVM.description = soundVM.description;
                    newSoundVM.channels = soundVM.channels;
                    newSoundVM.sample_rate = soundVM.sample_rate;
                    if (WaveformViewModel.Instance.IsMerged)
                    {
                        newSoundVM.channels = 1;
                    }
                    // Marker data is saved against the new file model before the player is reset.
                    MarkersViewModel.Instance.SaveMarkerData(newSoundVM, isSilent: false, isUpdateCurrentSoundViewModel: true);

                    InfoStripViewModel.Instance.IsAutoPlay = false;
                    InfoStripViewModel.Instance.IsContinue = false;

                    // The player is stopped and BASS reinitialized, with VSTInit cleared, before
                    // the cut file is played.
                    soundPlayer.Stop();
                    soundPlayer.VSTInit = false;
                    soundPlayer.InitBASS();

                    // Zoom state is reset to the unzoomed view, since zoom ranges were measured on
                    // the file before the cut.
                    WaveformViewModel.Instance.zoomList.Clear();
                    WaveformViewModel.Instance.zoomLevel = 0;
                    WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance._zoomEnd = -1;
                    WaveformViewModel.Instance.mrkEndTime = -1;

                    InfoStripViewModel.Instance.MyWFUpdateStartEndLength(true);

                    // Play loads the cut file into Streams[0] and len takes its length. The
                    // position is then set to savedEditPos and playback stopped at once, so the
                    // file is loaded but not playing.
                    soundPlayer.Play(this.sFileWithoutRegionName);
                    len = Un4seen.Bass.Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]);

                    // Restore position to region start so player starts right before the join.
                    soundPlayer.SetPosition(savedEditPos);
                    soundPlayer.Stop();
                    // bIsEdited marks that the sound now plays from a cut file.
                    bIsEdited = true;

                    // Make sure the tile from the previous file is erased first...

                    this.WaveformDelete();


                    // The old waveform is deleted first, so the new one built from newSoundVM does
                    // not sit over its tiles; the playhead is then drawn on it.
                    this.WaveformCreate(newSoundVM);
                    this.DrawPlayHead();

                    InfoStripViewModel.Instance.IsAutoPlay = bAutoPlayBefore;

                    //need to remove the visible mark out ... so it doesn't stretch.
                    WaveformViewModel.Instance.IsmrkStartVisible = false; // Hide Start/End Marker
                    WaveformViewModel.Instance.IsmrkEndVisible = false; // Hide Start/End Marker

                    // Focus is cleared on the main window's top level; if it has no FocusManager,
                    // nothing happens.
                    TopLevel.GetTopLevel(MainWindow.Instance).FocusManager?.ClearFocus();

                    // Restore _PausePos so Space-for-Play after delete starts from edit position.
                    soundPlayer._PausePos = savedEditPos;
                    // _PausePos is set so the next play resumes at the cut point, and
                    // _SkipSilencePos is reset to 0.
                    soundPlayer._SkipSilencePos = 0;

                    DeepLogWrite($"DelSelectedRegion: COMPLETED - savedEditPos={savedEditPos}, _PausePos={soundPlayer._PausePos}, sFileWithoutRegionName={sFileWithoutRegionName}");
                }
                else
                {
                    Utils.SetMark
                        ("NOT Allowed for Split Files", true);
                }

            }
            catch (Exception e)
            {
                // Any exception is logged and the method returns; only the empty-path branch above
                // removes history entries.
                elvezo.Helper.Utils.LogWrite(LogEventType.Error,
                    "Problem in Deleting Selected Regions:" + e.ToString());
            }
        }
        #endregion

        /// <summary>
        /// With Ctrl (or CMD on macOS) held, the wheel moves the pitch slider; without it the event
        /// is ignored. The step is ±1 when IsPitchSliderMode is null, ±3 when true and ±3000 when
        /// false, and a Delta.Y of 0 counts as a negative step. The reverse-wheel option flips the
        /// sign. For example, mode false, wheel up and reversed gives sliderPitch - 3000.
        /// </summary>
        private void OnMouseWheelHandler(PointerWheelEventArgs e)
        {
            if (Utils.IsCtrlOrCMDKeyDown(e.KeyModifiers))
            {
                int pitchWheelDelta = 1;

                if (_MainOption.IsPitchSliderMode == null)
                {
                    if (e.Delta.Y > 0)
                        pitchWheelDelta = 1;
                    else
                        pitchWheelDelta = -1;
                }
                else if (_MainOption.IsPitchSliderMode == true)
                {
                    if (e.Delta.Y > 0)
                        pitchWheelDelta = 3;
                    else
                        pitchWheelDelta = -3;
                }
                else
                {
                    if (e.Delta.Y > 0)
                        pitchWheelDelta = 3000;
                    else
                        pitchWheelDelta = -3000;
                }

                if (_WaveformOption.IsReverseMouseWheelZoom == true)
                {
                    pitchWheelDelta *= -1;
                }

                PitchSliderViewModel.Instance.SetSliderPitch(PitchSliderViewModel.Instance.sliderPitch + pitchWheelDelta);
            }
        }   

        /// <summary>
        /// The search block handlers forward to SearchBarViewModel commands, passing null as the
        /// parameter.
        /// </summary>
        private void OnFavoriteBlock()
        {
            SearchBarViewModel.Instance.FavoriteSearchBlockCommand.Execute(null);
        }

        private void OnEnableBlock()
        {
            SearchBarViewModel.Instance.EnableSearchBlockCommand.Execute(null);
        }

        private void OnDisableBlock()
        {
            SearchBarViewModel.Instance.DisableSearchBlockCommand.Execute(null);
        }

        private void OnClearSearchValueAndKeepBlocks()
        {
            SearchBarViewModel.Instance.OnClearSearchValueAndKeepBlocks();
        }

        private void OnClearSearchValueAndBlocks()
        {
            SearchBarViewModel.Instance.OnClearSearchValueAndAllBlocks();
        }

        private void OnAddLockBlock()
        {
            SearchBarViewModel.Instance.AddSearchResultsCommand.Execute(null);
        }

        /// <summary>
        /// Playback is paused first. In edit mode the add command gets "AddAndNew", otherwise
        /// "New".
        /// </summary>
        private void OnAddSearchBlock()
        {
            this.soundPlayer.Pause();

            if (SearchBarViewModel.Instance.IsEditMode)
            {
                SearchBarViewModel.Instance.AddNewSearchBlockCommand.Execute("AddAndNew");                                 
            }
            else
            {
                SearchBarViewModel.Instance.AddNewSearchBlockCommand.Execute("New");                
            }

        }

        /// <summary>
        /// Each waveform toggle flips its menu item's IsChecked and copies the new value into the
        /// matching option. Where WaveformOptionViewModel.Instance is null, only the menu state
        /// changes.
        /// </summary>
        private void OnWaveformSkipSilence()
        {
            MenuBinding.MainMenuService.Instance.Options_Waveform_Skip_Silence.IsChecked = !MenuBinding.MainMenuService.Instance.Options_Waveform_Skip_Silence.IsChecked;

            if (Options.WaveformOptionViewModel.Instance != null)
                Options.WaveformOptionViewModel.Instance.IsSkipSilenceEnabled = MenuBinding.MainMenuService.Instance.Options_Waveform_Skip_Silence.IsChecked;
        }

        /// <summary>
        /// The flipped value goes straight to WaveformViewModel.Instance.IsUseCaching.
        /// </summary>
        private void OnWaveformUseCaching()
        {
            MenuBinding.MainMenuService.Instance.Options_Waveform_Use_Waveform_Caching.IsChecked = !MenuBinding.MainMenuService.Instance.Options_Waveform_Use_Waveform_Caching.IsChecked;

            WaveformViewModel.Instance.IsUseCaching = MenuBinding.MainMenuService.Instance.Options_Waveform_Use_Waveform_Caching.IsChecked;
        }

        private void OnWaveformHideMarkers()
        {
            MenuBinding.MainMenuService.Instance.Options_Waveform_Hide_Markers.IsChecked = !MenuBinding.MainMenuService.Instance.Options_Waveform_Hide_Markers.IsChecked;

            if (Options.WaveformOptionViewModel.Instance != null)
                Options.WaveformOptionViewModel.Instance.IsHideMarkers = MenuBinding.MainMenuService.Instance.Options_Waveform_Hide_Markers.IsChecked;
        }

        private void OnWaveformDisableZoom()
        {
            MenuBinding.MainMenuService.Instance.Options_Waveform_Disable_Waveform_Zoom.IsChecked = !MenuBinding.MainMenuService.Instance.Options_Waveform_Disable_Waveform_Zoom.IsChecked;

            if (Options.WaveformOptionViewModel.Instance != null)            
                Options.WaveformOptionViewModel.Instance.IsDisableZoom = MenuBinding.MainMenuService.Instance.Options_Waveform_Disable_Waveform_Zoom.IsChecked;
        }

        /// <summary>
        /// The flipped value is written into elvezoOptions.Instance.WaveformOption.CacheLocally.
        /// </summary>
        private void OnWaveformCacheLocally()
        {
            MenuBinding.MainMenuService.Instance.Options_Waveform_Cache_Locally.IsChecked = !MenuBinding.MainMenuService.Instance.Options_Waveform_Cache_Locally.IsChecked;

            Models.elvezoOptions.Instance.WaveformOption.CacheLocally = MenuBinding.MainMenuService.Instance.Options_Waveform_Cache_Locally.IsChecked;
        }

        private void OnWaveformAutoGain()
        {
            MenuBinding.MainMenuService.Instance.Options_Waveform_Auto_Gain_Waveform.IsChecked = !MenuBinding.MainMenuService.Instance.Options_Waveform_Auto_Gain_Waveform.IsChecked;
            
            WaveformViewModel.Instance.IsAutoGain = MenuBinding.MainMenuService.Instance.Options_Waveform_Auto_Gain_Waveform.IsChecked;
        }

        /// <summary>
        /// The panel toggles only when _factory is an elvezoFactory; otherwise nothing happens.
        /// </summary>
        private void OnShowHideCreateLog()
        {
            elvezoFactory factory = _factory as elvezoFactory;
            if (factory != null)
                factory.ShowHidePanelForDetails(DetailsPanelType.CreateLog);
        }

        /// <summary>
        /// Sets IsValid on the license view model, then lists "Lic-*.key" and "Lic-*.xml" files in
        /// the license folder's top directory. It either shows the license window and returns, or
        /// logs the files and lets FirstCheckLicense validate them. The callback marks expired
        /// licenses.
        /// </summary>
        public void CheckLicense(bool isValid = false)
        {          
            LicenseWindowViewModel vm = LicenseWindowViewModel.Instance;
            vm.IsValid = isValid;

            //validity check
            string folder = elvezo.Helper.Utils.GetCertificatesFolder();

            string[] arrFiles = LicenseManager.Instance.GetFiles(
                elvezo.Helper.Utils.GetLicenseFolder(),
                "Lic-*.key" + "|" +
                "Lic-*.xml",
                SearchOption.TopDirectoryOnly);
            string lastUsedLicensePath = elvezo.Models.elvezoOptions.Instance.MainOption.LastLicensePath;
            // A LAN license is detected only by a case-sensitive "LAN" in the last used license
            // path; an empty or null path counts as not LAN.
            bool isLAN = !String.IsNullOrEmpty(lastUsedLicensePath) && lastUsedLicensePath.Contains("LAN");
            // This branch runs when there are no license files, or when auto-connect is on and the
            // last license was LAN. With files present, auto-connect on and a non-LAN last path,
            // the normal check below runs.
            if (arrFiles.Length == 0 || (elvezo.Models.elvezoOptions.Instance.MainOption.IsAutoLSConnect && isLAN))
            {
                if (arrFiles.Length == 0)
                {
                    vm.IsVisibleWelcomeTab = true;
                    vm.IsVisibleActivationTab = true;
                    elvezo.Helper.Utils.LogWrite(LogEventType.Information, "********** " + "No License Files" + " **********");
                    vm.SelectedTabIndex = 0;
                }
                // With auto-connect on, the welcome tab is hidden and the LAN server tab is opened
                // with automatic connection, even when the branch was entered only because no
                // files were found.
                if (elvezo.Models.elvezoOptions.Instance.MainOption.IsAutoLSConnect)
                {
                    vm.IsVisibleWelcomeTab = false;
                    if (isLAN)
                        elvezo.Helper.Utils.LogWrite(LogEventType.Information, "********** " + "Last license was LAN - Connecting to the LLS" + " **********");
                    else
                        elvezo.Helper.Utils.LogWrite(LogEventType.Information, "********** " + "Connecting to the LLS" + " **********");
                    vm.GotoLANServerTabAndAutoConnection();
                }
                // The window is shown and the method returns, so FirstCheckLicense is not called
                // on this path.
                ShowLicenseWindow();
                return;
            }

            // The internet check runs on the task pool and is not awaited. A failed check is only
            // written to the user log and does not affect the license result.
            RxApp.TaskpoolScheduler.Schedule(
                async () =>
                {
                    bool isConnected = await elvezo.Helper.Utils.CheckInternetAsync(isShowDialog: false);
                    if (!isConnected)
                    {
                        elvezo.Helper.Utils.UserLogWrite(LogEventType.Information, "CheckInternetAsync: Failed Internet Check at Launch!");
                    }
                });
            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "+++++++++++++++++++++++++++++++++++++++++");
            if( arrFiles.Length > 0) {
                elvezo.Helper.Utils.LogWrite(LogEventType.Information, arrFiles.Length + " number of .key files found");
                foreach (string fileName in arrFiles)
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Information, ">>>>> " + Path.GetFileName(fileName) + " >>>>>");
                }
            }
            else
            {
                elvezo.Helper.Utils.LogWrite(LogEventType.Information, " NO non-FREE .key files found");
            }
            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "+++++++++++++++++++++++++++++++++++++++++");

            // FirstCheckLicense calls back with the licenses, which may be null. Each valid
            // license gets DescFormatted and its details logged; invalid ones only have their key
            // path logged. bResult is only logged, not returned.
            vm.FirstCheckLicense(licenses =>
            {
                bool bResult = false;
                if (licenses != null)
                {
                    foreach (elvezo.License.License lic in licenses)
                    {
                        if (lic.Valid)
                        {
                            lic.DescFormatted = lic.GetDescriptions();
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "......... Loading for Activated License:.........");
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "registeredTo ==========" + lic.LicensedComputerName);
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "registeredEmail ==========" + lic.LicensedUser);
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "description ==========" + lic.Description);
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "Activated ========= True");
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "licenseType =======" + (int)lic.Type);

                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "expirationDate ==========" + lic.ExpirationDate.ToShortDateString());
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "Days to expire ==========" + (lic.ExpirationDate - DateTime.Today).Days);
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "expirationDays ==========" + lic.ExpirationDays);

                            DateTime dtExpiration = new DateTime();
                            dtExpiration = lic.ExpirationDate;

                            // The expiry used for the checks below is now plus ExpirationDays,
                            // replacing ExpirationDate, which is only logged. For example,
                            // ExpirationDays -3 gives a date three days ago, so the license counts
                            // as expired; 10 does not.
                            dtExpiration = DateTime.Now.AddDays(lic.ExpirationDays);

                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "Adjusted registered Expires =========" + dtExpiration.ToString());

                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "NOW =========" + DateTime.Now.ToString());
                            var dateTimeNow = new DateTime();
                            dateTimeNow = DateTime.Now;

                            // An expired Unlimited license, or any expired license that is not
                            // Free, gets "[EXPIRED]" appended and bResult true. A Free license is
                            // never marked here, and an unexpired one leaves bResult false.
                            if (dtExpiration < dateTimeNow && lic.Type == LicenseType.Unlimited)
                            {
                                bResult = true;
                                lic.DescFormatted += "[EXPIRED]";

                                elvezo.Helper.Utils.LogWrite(LogEventType.Information, "BOOT Demo EXPIRED...");
                            }
                            else if (lic.Type != LicenseType.Free && dtExpiration < dateTimeNow)
                            {
                                //Limited expired...
                                bResult = true;
                                //Lic is still considered valid just the save and rendering are not allowed...
                                lic.DescFormatted += "[EXPIRED]";

                                elvezo.Helper.Utils.LogWrite(LogEventType.Information, "BOOT Limited Expired...");
                            }
                            else
                            {

                                elvezo.Helper.Utils.LogWrite(LogEventType.Information, "BOOT FULL LICENSE = " + bResult);

                                elvezo.Helper.Utils.LogWrite(LogEventType.Information, "|--- File path --->>>|   " + lic.txt_path_key);
                            }

                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "status ==========" + bResult);
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "--------------------------------");
                        }
                        else
                        {
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "      NOT Valid : |--- File path ---|   " + lic.txt_path_key);
                            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "Verification Failed :" + lic.txt_path_key);
                        }
                    }
                }
            });
            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "Boot (Check License) - END  <<<<<<");
        }

        /// <summary>
        /// Before the window is shown, IsGotIt selects the beta page when false or the activate
        /// page when true.
        /// </summary>
        public void OnShowHideActivationPanel()
        {
            if (!LicenseWindowViewModel.Instance.IsGotIt)
            {
                LicenseWindowViewModel.Instance.OnGotoBeta();
            }
            else
            {
                LicenseWindowViewModel.Instance.OnGotoActivate();
            }
            ShowLicenseWindow();
        }

        /// <summary>
        /// Pauses playback and, if the license view is already visible, returns before attaching
        /// anything. Each call that gets past that check adds one more WindowCloseAction handler
        /// with +=, and none is removed here.
        /// </summary>
        public void ShowLicenseWindow()
        {
            this.soundPlayer.Pause();
            if (this.IsVisibleLicenseView)
            {
                return;
            }

            LicenseWindowViewModel.Instance.WindowCloseAction += () =>
            {
                // On close, having no licenses or no activated license, unless the window came
                // from the file watcher, starts a one-shot timer.
                if (LicenseWindowViewModel.Instance.Licenses.Count == 0 || LicenseWindowViewModel.Instance.ActivatedLicense == null)
                {
                    if (this.IsFromFileWatcher == false)
                    {
                        Timer timer = new Timer();
                        timer.AutoReset = false;
                        timer.Interval = 1500; // milliseconds
                        // The timer elapses on a thread-pool thread, so WindowClose is posted to
                        // the UI thread.
                        timer.Elapsed += (object s, ElapsedEventArgs e) =>
                         {
                             Dispatcher.UIThread.InvokeAsync(() =>
                             {
                                 this.WindowClose();
                             });
                         };
                        timer.Start();
                    }
                }
            };
            this.IsVisibleLicenseView = true;
            
        }

        private void OnShowHideMarkerCommand()
        {
            // Markers, process, import/export, burn-in and metadata panels need a Version of at
            // least BroadcastEdition by enum order; lower versions return silently.
            if (Version < VersionControl.BroadcastEdition)
                return;

            elvezoFactory factory = _factory as elvezoFactory;
            if (factory != null)
                factory.ShowHidePanelForDetails(DetailsPanelType.Markers);
        }

        private void OnShowHideProcess()
        {
            if (Version < VersionControl.BroadcastEdition)
                return;

            elvezoFactory factory = _factory as elvezoFactory;
            if (factory != null)
                factory.ShowHidePanelForDetails(DetailsPanelType.Process);
        }

        private void OnShowHideRename()
        {
            elvezoFactory factory = _factory as elvezoFactory;
            if (factory != null)
                factory.ShowHidePanelForDetails(DetailsPanelType.Rename);
        }

        private void OnShowHideUpload()
        {
            elvezoFactory factory = _factory as elvezoFactory;
            if (factory != null)
                factory.ShowHidePanelForDetails(DetailsPanelType.Upload);
        }

        private void OnShowHideDetails()
        {
            elvezoFactory factory = _factory as elvezoFactory;
            if (factory != null)
                factory.ShowHidePanelForDetails(DetailsPanelType.Details);
        }

        private void OnShowHideImportExportText()
        {
            if (Version < VersionControl.BroadcastEdition)
                return;

            elvezoFactory factory = _factory as elvezoFactory;
            if (factory != null)
                factory.ShowHidePanelForDetails(DetailsPanelType.ImportExport);
        }

        private void OnShowHideBurnInMetadata()
        {
            if (Version < VersionControl.BroadcastEdition)
                return;

            elvezoFactory factory = _factory as elvezoFactory;
            if (factory != null)
                factory.ShowHidePanelForDetails(DetailsPanelType.BurnInMetadata);
        }

        private void OnShowHideGenerator()
        {
            // Only the Free edition is refused with a message; every other version, including
            // those below BroadcastEdition, gets the generator panel.
            if (Instance.Version == VersionControl.Free)
                Instance.IsFreeEditionMessage("'AI Sound Generator'");
            else
            {
                elvezoFactory factory = _factory as elvezoFactory;
                if (factory != null)
                    factory.ShowHidePanelForDetails(DetailsPanelType.Generator);
            }
        }

        private void OnShowHideMetadata()
        {
            if (Version < VersionControl.BroadcastEdition)
                return;

            elvezoFactory factory = _factory as elvezoFactory;
            if (factory != null)
                factory.ShowHidePanelForDetails(DetailsPanelType.Metadata);
        }

        private void ResetLayout1()
        {
            // Each ResetLayout handler passes its layout number as a string to OnResetLayout.
            OnResetLayout("1");
        }

        private void ResetLayout2()
        {
            OnResetLayout("2");     
        }

        private void ResetLayout3()
        {
            OnResetLayout("3");     
        }

        private void ResetLayout4()
        {
            OnResetLayout("4");      
        }

        private void OnActionDeleteFileSilently()
        { 
            // The delete actions do nothing while IsDBProcessing(true) reports processing.
            if (Instance.IsDBProcessing(true)) return;

            ResultsViewModel.Instance.DeleteFile(isSilently: true);
        }

        private void OnActionDeleteFile()
        {
            if (Instance.IsDBProcessing(true)) return;

            // File deletion depends on the tab; tabs other than search results and tag list do
            // nothing.
            if (TabState == TabStateEnum.SearchResults)
            {
                ResultsViewModel.Instance.DeleteFile();
            }
            else if (TabState == TabStateEnum.TagList)
            {
                TaglistViewModel.Instance.OnDeleteSelectedFromDisk();
            }
        }

        private void OnActionDeleteRecord()
        {
            if (Instance.IsDBProcessing(true)) return;

            // Record removal follows the same tab rule: search results delete records, the tag
            // list removes entries from the list, and other tabs do nothing.
            if (TabState == TabStateEnum.SearchResults)
            {
                ResultsViewModel.Instance.DeleteRecords();
            }
            else if (TabState == TabStateEnum.TagList)
            {
                TaglistViewModel.Instance.OnRemoveSelectedFromList();
            }            
        }

        private void OnSum2Mono()
        {
            // Sum2Mono(false) runs only when bFocus is false.
            if (this.bFocus == false)
            {
                Sum2Mono(false);
            }
        }

        /// <summary>
        /// Walks the dock tree depth first with a stack, starting at Layout, and collects every
        /// dock whose exact runtime type is ToolDock; subclasses are not matched. A null layout
        /// yields an empty list. Children are pushed in order and popped last first, so docks on
        /// one level come out in reverse order.
        /// </summary>
        private List<IDock> FindAllToolDock()
        {
            List<IDock> panels = new List<IDock>();
            Stack<IDock> StackToolDock = new Stack<IDock>();
            IRootDock root = MainWindowViewModel.Instance?.Layout;
            StackToolDock.Push(root);
            while (StackToolDock.Count > 0)
            {
                IDock panel = StackToolDock.Pop();
                if(panel != null)
                {
                    if (panel.GetType() == typeof(ToolDock))
                        panels.Add(panel);

                    for (int i = 0; i < panel.VisibleDockables.Count; i++)
                    {
                        var dock = panel.VisibleDockables[i];
                        var type = dock.GetType();

                        // Splitters and children that are not IDock are not pushed, so only dock
                        // containers are searched further.
                        if (!((dock == null) || type.Equals(typeof(ProportionalDockSplitter))))
                        {                            
                            var project = dock as IDock;
                            if (project != null)
                                StackToolDock.Push(project);
                        }
                    }
                }
            }
            return panels;
        }
    }


}

/*
 * Deletes a selected region from the loaded sound by rewriting it to a trimmed file, and also
 * holds the window's small command handlers, the licence check at startup, and a search of the
 * dock layout. DelSelectedRegion reads the selection from WaveformViewModel.Instance and turns it
 * into pixel positions. It adds one entry each to revisionList, markerHistoryList, frameLengthList
 * and, when there is a sync point, syncPointList; these lists work as one undo history and must
 * grow and shrink together. It then writes the trimmed file, reloads it through soundPlayer and
 * BASS, and rebuilds the waveform. Most other handlers only check the edition or tab state and
 * pass the call to a singleton view model or to the dock factory.
 */
using System;
using ReactiveUI;
using System.Reactive.Concurrency;
using Dock.Model.Controls;
using Dock.Model.Core;
using System.Collections.Generic;
using Dock.Model.Mvvm.Controls;
using elvezo.WPFSoundVisualizationLib;
using Un4seen.Bass;
using elvezo.Services;
using elvezo.MenuBinding;
using System.Linq;
using elvezo.Models.Tools;
using elvezo.ViewModels.Tools;
using elvezo.Models;
using System.IO;
using elvezo.ViewModels.Options;
using elvezo.Model.Enum;
using Avalonia.Input;
using System.Timers;
using elvezo.Helper;
using elvezo.ViewModels.Documents;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Function to delete selected regions
    /// </summary>
    public void DelSelectedRegion()
    {
        // A pending marker-removal flag uses up this call. The flag is cleared and nothing is
        // deleted, so the next delete request runs normally.
        if(WaveformViewModel.Instance.bRemoveMarker)
        {
            WaveformViewModel.Instance.bRemoveMarker = false;
            return;
        }
        // check - it's in edit mode ?
        if (!WaveformViewModel.Instance.selectionRangeVisible &&
            !WaveformViewModel.Instance._zoomed)
        {
            // With no visible selection range and no zoom there is no region to cut. The key press
            // is then read as a delete-records request, and a message shows the Ctrl/CMD+DEL and
            // +Shift+DEL shortcuts for the current tab. Any other tab state returns without a
            // message.
            switch (TabState)
            {
                case TabStateEnum.file:
                    Utils.ShowMessage(LogEventType.Warning, "Delete Selected Record(s)?", "Use (" + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") + "+DEL) to Delete Records...\r\nOR Use (" + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") +
                        "+Shift+DEL) to Delete Files on Disk also Permanently.");
                    break;
                case TabStateEnum.TagList:
                    Utils.ShowMessage(LogEventType.Warning, "Delete Selected Record(s)?", "Use (" + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") + "+DEL) to Delete Taglist Records...\r\nOR Use (" + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") +
                        "+Shift+DEL) to Delete Files on Disk Permanently.");
                    break;
                case TabStateEnum.Results:
                    Utils.ShowMessage(LogEventType.Warning, "Delete Selected Record(s)?", "Use (" + (elvezo.Helper.Utils.IsMacOS() ? "CMD" : "Ctrl") + "+Shift+DEL) to Delete Files Permanently.");
                    break;
            }

            return;
        }

        SoundViewModel? soundIndex = null;
        // GetFileInfo supplies the current sound. Null means nothing is loaded, so there is
        // nothing to cut.
        soundIndex = GetFileInfo();
        if (soundIndex == null) return;

        // Each successful cut adds one entry to revisionList, so the limit refuses the 21st cut.
        // For example, 20 earlier cuts give a count of 20, and the call returns here.
        if (WaveformViewModel.Instance.revisionList.Count >= 20)
        {
            Utils.ShowMessage(LogEventType.Warning, "20+ times Destructive Editing NOT Allowed", "Can't Trim Destructively or Delete Selected Region more than 20 times.");
            return;
        }
        string? sFile = soundIndex.sFullPath;
        // For a merged sound with an extracted temp file, the cut works on that temp file in
        // appDataTemp instead of the original path. If the temp file is missing, the call returns
        // without a message.
        if (WaveformViewModel.Instance.IsMerged && strTempExtractedFile != "")
        {
            sFile = Path.Combine(appDataTemp, strTempExtractedFile);
            if (!File.Exists(sFile)) return;


        }
        // check READ_ONLY or WRITE_RECORDS or READ_RECORDS
        if (DestructiveDenied()) return;
        try
        {
            // Split files cannot be cut. The else branch only shows a mark message.
            if (!soundPlayer._IsSplitFiles)
            {
                // IsDBProcessing(false) reports a running import, and destructive edits wait until
                // it ends.
                if (IsDBProcessing(false))
                {
                    Utils.ShowMessage(LogEventType.Warning, "Destructive Editing NOT Allowed while Importing:", "Try again once it's completed.  8)");
                    return;
                }
                this.isRegionSelected = false;
                // oldScale is captured only before the first revision. It therefore keeps the
                // scale of the unedited waveform through later cuts.
                if (WaveformViewModel.Instance.revisionList.Count == 0 && MyWaveForm.Instance.Scales != null) oldScale = MyWaveForm.Instance.Scales[0];
                // hide all timing rivers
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

                // Both branches below overwrite these -1 starting values.
                double iDelStart = -1;
                double iDelEnd = -1;
                // Zero compressed points would make the zoom mapping below divide by zero. The
                // call returns before any history list is touched.
                if (MyWaveForm.Instance.CompressedPointCount <= 0) return;
                if (WaveformViewModel.Instance._zoomed)
                {
                    // In zoom mode the zoomed span is what gets cut. The zoom start and end are
                    // compressed point indices, mapped to timeline pixels. Example: _zoomStart 250
                    // of 1000 points on a width of 800 gives 250/1000*800 = 200.
                    iDelStart = (double)WaveformViewModel.Instance._zoomStart / MyWaveForm.Instance.CompressedPointCount * WaveformTimeline.Instance.Width;
                    iDelEnd = (double)WaveformViewModel.Instance._zoomEnd / MyWaveForm.Instance.CompressedPointCount * WaveformTimeline.Instance.Width;
                }
                else
                {
                    // Waveform on the screen
                    iDelStart = WaveformViewModel.Instance.mrkInYellowMargin.Left;
                    // Without zoom, the left margins of the yellow in and out markers give the cut
                    // in the same pixel units as the zoom branch.
                    iDelEnd = WaveformViewModel.Instance.mrkOutYellowMargin.Left;
                }
                // IsMinus stays false and is passed the same way to every Get* helper below, so
                // all of them treat this as a cut.
                bool IsMinus = false;
                // GetGlobalIntervals combines the new pixel span with the cuts already in
                // delRgnList. Its result becomes the new delRgnList.
                List<double> bradavanDelInterval = GetGlobalIntervals(iDelStart, iDelEnd, WaveformViewModel.Instance.delRgnList, IsMinus);
                // This snapshot of the earlier cuts is restored if the trimmed file cannot be
                // written.
                List<double> prevDelRgnList = new List<double>(WaveformViewModel.Instance.delRgnList);
                WaveformViewModel.Instance.delRgnList.Clear();
                // The default is frames per channel, for example 96000 samples across 2 channels
                // gives 48000. After earlier cuts, the newest frameLengthList entry (the length
                // after the last cut) is used instead.
                long nFrames = MyWaveForm.Instance.TotalSampleCount / MyWaveForm.Instance.ChannelNumber;
                if (WaveformViewModel.Instance.frameLengthList.Count > 0)
                    nFrames = WaveformViewModel.Instance.frameLengthList.Last();


                // Copy these 2 list to 2 list for undo/redo
                foreach (double ele in bradavanDelInterval)
                {
                    WaveformViewModel.Instance.delRgnList.Add(ele);
                }
                // for undo
                WaveformViewModel.Instance.revisionList.Add(bradavanDelInterval);
                // Marker positions are recomputed from the pixel span and the current frame count.
                // The resulting list is stored as one undo step.
                List<MarkerClass.MarkerStruct> bradavanMarkers = GetAdjustedMarkers(iDelStart, iDelEnd, nFrames, IsMinus);
                // keep for undo
                WaveformViewModel.Instance.markerHistoryList.Add(bradavanMarkers);
                // The sync point history only grows when the sound has a non-zero sync_point. The
                // rollback below checks the same condition, so the lists stay in step.
                if (soundIndex.sync_point != 0)
                {
                    long nSync = GetAdjustedSync(iDelStart, iDelEnd, nFrames, IsMinus);
                    WaveformViewModel.Instance.syncPointList.Add(nSync);
                }
                // The new total frame count is stored. Later cuts read it back as nFrames.
                long nTotalFrames = GetCurrentTotalFrames(iDelStart, iDelEnd, IsMinus);
                WaveformViewModel.Instance.frameLengthList.Add(nTotalFrames);
                // The current extracted channels are appended to extractedChansOld. That list is
                // not cleared here.
                foreach (ExtractChanModel ele in WaveformViewModel.Instance.extractedChans)
                {
                    extractedChansOld.Add(ele);
                }
                // The field sFileWithoutRegionName is reused across cuts, so the previous trimmed
                // file is deleted first.
                if (File.Exists(sFileWithoutRegionName)) File.Delete(sFileWithoutRegionName);
                // The call gets the source path, the full updated cut list and the sample rate. It
                // returns the new file's path, or an empty string on failure.
                sFileWithoutRegionName = CreateFileWithoutOrFromRegion(sFile,
                     WaveformViewModel.Instance.delRgnList, (int)soundIndex.sample_rate);
                // An empty path means the trimmed file could not be written. The region list gets
                // its earlier cuts back and the history entries just added are dropped so undo
                // does not offer an edit that never happened.
                if (sFileWithoutRegionName.Length == 0)
                {
                    WaveformViewModel.Instance.delRgnList.Clear();
                    WaveformViewModel.Instance.delRgnList.AddRange(prevDelRgnList);
                    // The list removed here is the same object added to revisionList above, so the
                    // reference match finds the newest entry.
                    List<double> bradavanRevisionList = WaveformViewModel.Instance.revisionList[WaveformViewModel.Instance.revisionList.Count - 1];
                    WaveformViewModel.Instance.revisionList.Remove(bradavanRevisionList);
                    WaveformViewModel.Instance.markerHistoryList.RemoveAt(WaveformViewModel.Instance.markerHistoryList.Count - 1);
                    if (soundIndex.sync_point != 0)
                        WaveformViewModel.Instance.syncPointList.RemoveAt(WaveformViewModel.Instance.syncPointList.Count - 1);
                    WaveformViewModel.Instance.frameLengthList.RemoveAt(WaveformViewModel.Instance.frameLengthList.Count - 1);
                    return;
                }

                // The playback position is saved from _rangeStart and restored on the reloaded
                // stream.
                pos = WaveformViewModel.Instance._rangeStart;
                // The auto-play state is saved, switched off during the reload so the new file
                // does not start playing by itself, and restored afterwards.
                bAutoPlayBefore = InfoStripViewModel.Instance.IsAutoPlay ? true : false;
                // soundResult describes the trimmed file. Folder and name come from the new path;
                // description, channel count and rate are copied. A merged sound is saved as one
                // channel.
                SoundViewModel soundResult = new SoundViewModel();
                soundResult.sFolder = Path.GetDirectoryName(sFileWithoutRegionName);
                soundResult.filename = Path.GetFileName(sFileWithoutRegionName);
                soundResult.description = soundIndex.description;
                soundResult.channels = soundIndex.channels;
                soundResult.sample_rate = soundIndex.sample_rate;
                if (WaveformViewModel.Instance.IsMerged) soundResult.channels = 1;
                MarkersViewModel.Instance.SaveMarkerData(soundResult, saveXml: false);
                // BASS is set up again, and the old stream 0 is stopped and freed before the
                // trimmed file is opened into it.
                soundPlayer.InitBASS();
                InfoStripViewModel.Instance.IsAutoPlay = false;
                InfoStripViewModel.Instance.IsContinue = false;
                soundPlayer.Stop();
                soundPlayer.VSTInit = false;
                Bass.BASS_StreamFree(soundPlayer.Streams[0]);
                Bass.BASS_ChannelStop(soundPlayer.Streams[0]);
                // The zoom history is reset because its positions refer to the length before the
                // cut.
                WaveformViewModel.Instance.zoomList.Clear();
                WaveformViewModel.Instance.zoomLevel = 0;
                WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance._zoomEnd = -1;
                // The state of EndTime remains after delete all regions
                WaveformViewModel.Instance.mrkEndTime = -1;
                InfoStripViewModel.Instance.MyWFUpdateStartEndLength(true);
                // Play opens the trimmed file so its length can be read and the position set.
                // Playback is stopped straight after.
                soundPlayer.Play(sFileWithoutRegionName);
                len = Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]);
                soundPlayer.SetPosition(pos); // without repaint
                soundPlayer.Stop();
                // bIsEdited marks the sound as changed before the waveform is rebuilt from
                // soundResult.
                bIsEdited = true;
                WaveformDelete();
                WaveformCreate(soundResult);
                DrawPlayHead();
                InfoStripViewModel.Instance.IsAutoPlay = bAutoPlayBefore;
                WaveformViewModel.Instance.IsmrkStartVisible = false;
                WaveformViewModel.Instance.IsmrkEndVisible = false;
            }
            else
                Utils.SetMark("NOT Allowed for Split Files", bError: true);
        }
        catch (Exception ex)
        {
            // Any failure is logged with its full exception text and is not rethrown.
            elvezo.Helper.Utils.LogWrite(LogEventType.Error, $"Problem in Deleting Selected Regions:{ex.ToString()}");
        }
    }



    private void OnMouseWheelHandler(PointerWheelEventArgs e)
    {
        // With Ctrl/CMD held, the wheel moves the pitch slider. IsPitchSliderMode sets the step
        // size: null gives 1, true gives 3, false gives 3000. A Delta.Y of zero counts as
        // downward.
        if (Utils.IsCtrlOrCMDKeyDown(e.KeyModifiers))
        {
            int nCount = 1;
            if (_MainOption.IsPitchSliderMode == null)
            {
                if (e.Delta.Y > 0) nCount = 1;
                else nCount = -1;
            }
            else if (_MainOption.IsPitchSliderMode == true)
            {
                if (e.Delta.Y > 0) nCount = 3;
                else nCount = -3;
            }
            else
            {
                if (e.Delta.Y > 0) nCount = 3000;
                else nCount = -3000;
            }
            // The reverse-zoom option flips the sign, so a step of 3 becomes -3.
            if (_WaveformOption.IsReverseMouseWheelZoom)
            {
                nCount = -nCount;
            }
            PitchSliderViewModel.Instance.SetSliderPitch(PitchSliderViewModel.Instance.sliderPitch + nCount, true);
        }
    }
    private void OnFavoriteBlock()
    {
        // Block commands run with a null parameter.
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
    /// <summary>
    /// Delete the Current Search Value and Keep the Search Blocks
    /// </summary>
    private void OnClearSearchValueAndKeepBlocks()
    {
        SearchBarViewModel.Instance.OnClearSearchValueAndKeepBlocks();
    }
    /// <summary>
    /// Delete the Current Search Value and all Search Blocks
    /// </summary>
    private void OnClearSearchValueAndBlocks()
    {
        SearchBarViewModel.Instance.OnClearSearchValueAndAllBlocks();
    }
    private void OnAddLockBlock()
    {
        SearchBarViewModel.Instance.AddSearchResultsCommand.Execute(null);
    }
    private void OnAddSearchBlock()
    {
        // Playback pauses first. Edit mode passes "AddAndNew" and otherwise "New" to the same
        // command.
        soundPlayer.Pause();
        if (SearchBarViewModel.Instance.IsEditMode)
        {
            SearchBarViewModel.Instance.AddNewSearchBlockCommand.Execute("AddAndNew");
        }
        else
        {
            SearchBarViewModel.Instance.AddNewSearchBlockCommand.Execute("New");
        }
    }
    private void OnWaveformSkipSilence()
    {
        // The menu item is toggled first, and the option view model copies its new state only if
        // that view model exists. The other toggles below follow the same order.
        MainMenuService.Instance.Options_Waveform_Skip_Silence.IsChecked = !MainMenuService.Instance.Options_Waveform_Skip_Silence.IsChecked;

        if (WaveformOptionViewModel.Instance != null)
        {
            WaveformOptionViewModel.Instance.IsSkipSilenceEnabled = MainMenuService.Instance.Options_Waveform_Skip_Silence.IsChecked;
        }
    }
    private void OnWaveformUseCaching()
    {
        MainMenuService.Instance.Options_Waveform_Use_Waveform_Caching.IsChecked = !MainMenuService.Instance.Options_Waveform_Use_Waveform_Caching.IsChecked;

        if (WaveformOptionViewModel.Instance != null)
        {
            WaveformOptionViewModel.Instance.IsUseCaching = MainMenuService.Instance.Options_Waveform_Use_Waveform_Caching.IsChecked;
        }
    }
    private void OnWaveformHideMarkers()
    {
        MainMenuService.Instance.Options_Waveform_Hide_Markers.IsChecked = !MainMenuService.Instance.Options_Waveform_Hide_Markers.IsChecked;

        if (WaveformOptionViewModel.Instance != null)
        {
            WaveformOptionViewModel.Instance.IsHideMarkers = MainMenuService.Instance.Options_Waveform_Hide_Markers.IsChecked;
        }
    }
    private void OnWaveformDisableZoom()
    {
        MainMenuService.Instance.Options_Waveform_Disable_Waveform_Zoom.IsChecked = !MainMenuService.Instance.Options_Waveform_Disable_Waveform_Zoom.IsChecked;

        if (WaveformOptionViewModel.Instance != null)
        {
            WaveformOptionViewModel.Instance.IsDisableZoom = MainMenuService.Instance.Options_Waveform_Disable_Waveform_Zoom.IsChecked;
        }
    }
    private void OnWaveformCacheLocally()
    {
        MainMenuService.Instance.Options_Waveform_Cache_Locally.IsChecked = !MainMenuService.Instance.Options_Waveform_Cache_Locally.IsChecked;

        if (WaveformOptionViewModel.Instance != null)
        {
            WaveformOptionViewModel.Instance.IsUseCaching = MainMenuService.Instance.Options_Waveform_Cache_Locally.IsChecked;
        }
    }
    private void OnWaveformAutoGain()
    {
        MainMenuService.Instance.Options_Waveform_Auto_Gain_Waveform.IsChecked = !MainMenuService.Instance.Options_Waveform_Auto_Gain_Waveform.IsChecked;

        if (WaveformOptionViewModel.Instance != null)
        {
            WaveformOptionViewModel.Instance.IsAutoGain = MainMenuService.Instance.Options_Waveform_Auto_Gain_Waveform.IsChecked;
        }

    }
    private void OnShowHideCreateLog()
    {
        // If the factory is not an elvezoFactory, nothing happens.
        var dpa = this._factory as elvezoFactory;
        dpa?.ShowHidePanelForDetails(DetailsPanelType.CreateLog);
    }
    /// <summary>
    /// Check if the License key is valid if found one
    /// If not found any license key, launch the License Window
    /// </summary>
    public void CheckLicense(bool isValid = false)
    {
        LicenseWindowViewModel vm = LicenseWindowViewModel.Instance;
        vm.IsValid = isValid;
        string licpath = elvezo.Helper.Utils.GetCertificatesFolder();

        // Licence files are searched only at the top level of the licence folder, with two name
        // patterns.
        string[] licFiles = License.LicenseManager.Instance.GetFiles(elvezo.Helper.Utils.GetLicenseFolder(), "Lic-*.key|Lic-*.xml", System.IO.SearchOption.TopDirectoryOnly);
        string lastPath = elvezoOptions.Instance.MainOption.LastLicensePath;
        bool bLanServer = false;
        // A last licence path containing "LAN" marks the last licence as coming from a LAN server.
        if (lastPath != null && lastPath != "")
        {
            bLanServer =  lastPath.Contains("LAN");
        }
        // This branch runs when there are no licence files, or when auto-connect is on and the
        // last licence was LAN. Otherwise the existing files are checked below.
        if (licFiles.Length == 0
            || (elvezoOptions.Instance.MainOption.IsAutoLSConnect && bLanServer))
        {
            if (licFiles.Length == 0)
            {
                vm.IsVisibleWelcomeTab = true;
                vm.IsVisibleActivationTab = true;
                vm.SelectedTabIndex = 0;
                elvezo.Helper.Utils.LogWrite(LogEventType.Information, "********** No License Files **********");
            }

            // Auto-connect wins even when no files exist. The welcome tab is hidden, the LAN
            // server tab starts connecting, and the method returns after showing the window.
            if (elvezoOptions.Instance.MainOption.IsAutoLSConnect)
            {
                vm.IsVisibleWelcomeTab = false;
                if (bLanServer)
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Information, "********** Last license was LAN - Connecting to the LLS **********");
                }
                else
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Information, "********** Connecting to the LLS **********");
                }
                vm.GotoLANServerTabAndAutoConnection();
                ShowLicenseWindow();
                return;
            }
            
            // With no files and no auto-connect, the window opens on the welcome and activation
            // tabs chosen above.
            if(licFiles.Length == 0)
            {
                ShowLicenseWindow();
            }
        }
        else
        {
            // The internet check runs on the task pool without being awaited. A failure is only
            // written to the user log.
            _ = ReactiveUI.RxApp.TaskpoolScheduler.Schedule(async () =>
            {
                bool isTrue = await elvezo.Helper.Utils.CheckInternetAsync(false);
                if (!isTrue)
                {
                    elvezo.Helper.Utils.UserLogWrite(LogEventType.Information, "CheckInternetAsync: Failed Internet Check at Launch!");
                }
            });
            // lic exists, check it for time consume
            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "+++++++++++++++++++++++++++++++++++++++++");
            if (licFiles.Length > 0)
            {
                // The count and the name of each file found are logged between two separator
                // lines.
                elvezo.Helper.Utils.LogWrite(LogEventType.Information, $"{licFiles.Length.ToString()} number of .key files found");
                foreach (var licFile in licFiles)
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Information, $">>>>> {Path.GetFileName(licFile)} >>>>>");
                }
            }
            else
                elvezo.Helper.Utils.LogWrite(LogEventType.Information, $" NO non-FREE .key files found");
            elvezo.Helper.Utils.LogWrite(LogEventType.Information, "+++++++++++++++++++++++++++++++++++++++++");

            // FirstCheckLicense validates the files and receives FirstCheckDone as its callback.
            vm.FirstCheckLicense(FirstCheckDone);
        }
    }

    public void OnShowHideActivationPanel()
    {
        // A user who has not yet acknowledged the beta notice is sent to the beta view, and others
        // go to activation. Both paths then show the window.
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

    public void ShowLicenseWindow()
    {
        // stop playback while in Licence Window
        soundPlayer.Pause();
        // Playback is paused even when the view is already visible. The early return only skips
        // adding another close handler.
        if (IsVisibleLicenseView) return;
        // On close, the main window shuts down when no licence is loaded or none is activated,
        // unless the check came from the file watcher.
        LicenseWindowViewModel.Instance.WindowCloseAction += () =>
        {
            // no license
            if (LicenseWindowViewModel.Instance.Licenses.Count == 0 || LicenseWindowViewModel.Instance.ActivatedLicense == null)
            {
                if (!IsFromFileWatcher)
                {
                    // schedule 1.5sec to close the main window
                    Timer _timer = new Timer();
                    // A one-shot 1.5 second timer fires on a pool thread, so WindowClose is sent
                    // to the main thread scheduler.
                    _timer.AutoReset = false;
                    _timer.Interval = 1500;
                    _timer.Elapsed += (s, e) =>
                    {
                        _ = ReactiveUI.RxApp.MainThreadScheduler.Schedule(() =>
                        {
                            WindowClose();
                        });
                    };
                    _timer.Start();
                }
            }
        };
        IsVisibleLicenseView = true;
    }

    private void OnShowHideMarkerCommand()
    {
        // Editions compare by enum order, so Lite and anything below it ignore this command.
        if (Version <= VersionControl.Lite) return;
        var dpa = this._factory as elvezoFactory;
        dpa?.ShowHidePanelForDetails(DetailsPanelType.Marker);
    }
    private void OnShowHideProcess()
    {
        if (Version <= VersionControl.Lite) return;
        var dpa = this._factory as elvezoFactory;
        dpa?.ShowHidePanelForDetails(DetailsPanelType.Process);
    }
    private void OnShowHideRename()
    {
        var dpa = this._factory as elvezoFactory;
        dpa?.ShowHidePanelForDetails(DetailsPanelType.Rename);
    }
    private void OnShowHideDetails()
    {
        var dpa = this._factory as elvezoFactory;
        dpa?.ShowHidePanelForDetails(DetailsPanelType.Details);
    }
    private void OnShowHideImportExportText()
    {
        if (Version <= VersionControl.Lite) return;
        var dpa = this._factory as elvezoFactory;
        dpa?.ShowHidePanelForDetails(DetailsPanelType.TagText);
    }

    private void OnShowHideBurnInMetadata()
    {
        // The burn-in metadata panel needs Broadcast or a higher edition.
        if (Version < VersionControl.Broadcast) return;
        var dpa = this._factory as elvezoFactory;
        dpa?.ShowHidePanelForDetails(DetailsPanelType.ScheduleTagGenerate);
    }

    private void OnShowHideGenerator()
    {
        // The Free edition gets an edition message instead of the generator panel.
        if (Instance.Version == VersionControl.Free)
        {
            Instance.IsFreeEditionMessage("'AI Sound Generator'");
        }
        else
        {
            var dpa = this._factory as elvezoFactory;
            dpa?.ShowHidePanelForDetails(DetailsPanelType.AIGenerator);
        }
    }

    private void OnShowHideMetadata()
    {
        if (Version <= VersionControl.Lite) return;
        var dpa = this._factory as elvezoFactory;
        dpa?.ShowHidePanelForDetails(DetailsPanelType.Metadata);
    }
    /// <summary>
    /// Each wrapper passes its layout number as a string to OnResetLayout.
    /// </summary>
    private void ResetLayout1() => OnResetLayout("1");
    private void ResetLayout2() => OnResetLayout("2");
    private void ResetLayout3() => OnResetLayout("3");
    private void ResetLayout4() => OnResetLayout("4");
    private void OnActionDeleteFileSilently()
    {
        // The silent delete passes true to DeleteFile and does not check the tab. Like the other
        // delete actions, it does nothing while IsDBProcessing reports work in progress.
        if (Instance.IsDBProcessing()) return;

        ResultsViewModel.Instance.DeleteFile(true);
    }
    private void OnActionDeleteFile()
    {
        if (Instance.IsDBProcessing()) return;
        // Only the file and TagList tabs respond, and any other tab does nothing.
        if (TabState == TabStateEnum.file)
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
        if (Instance.IsDBProcessing()) return;
        if (TabState == TabStateEnum.file)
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
        // Sum2Mono runs only when bFocus is false.
        if (!bFocus)
        {
            Sum2Mono();
        }
    }
    /// <summary>
    /// Get the ToolDocks in the layout
    /// </summary>
    /// <returns></returns>
    private List<IDock> FindAllToolDock()
    {
        // The search runs depth-first from Layout with an explicit stack. Children are pushed in
        // order, so the last visible child is visited first.
        List<IDock> docks = [];
        Stack<IDock> stack = new Stack<IDock>();

        // 创建一个栈，用于保存节点的子节点，深度优先遍历
        IRootDock? activeDockable = Instance?.Layout;


        stack.Push(activeDockable);

        while (stack.Count > 0)
        {
            var currentNode = stack.Pop();
            if (currentNode != null)
            {
                // The type check is exact, so subclasses of ToolDock are not collected.
                if (currentNode.GetType() == typeof(ToolDock))
                {
                    docks.Add(currentNode);
                }

                // Only VisibleDockables are walked. Splitters and children that are not IDock are
                // skipped, so hidden dockables are never reached.
                for (int i = 0; i < currentNode.VisibleDockables.Count; i++)
                {
                    var childNode = currentNode.VisibleDockables[i];
                    Type type = childNode.GetType();
                    Type psdType = typeof(ProportionalDockSplitter);
                    if (childNode != null && !type.Equals(psdType))
                    {
                        IDock? dock = childNode as IDock;
                        if (dock != null)
                            stack.Push(dock);
                    }
                }
            }

        }

        return docks;

    }

}

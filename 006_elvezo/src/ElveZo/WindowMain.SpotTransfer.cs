/*
 * Sends the rows selected in the main window to a running target application and also handles
 * deleting records, tagging files and dragging files out of the results, taglist, browser and peek
 * tabs. SpotToTrack reads the target settings from RegionSpotting and checks that the process is
 * running. It then builds one item per selected file for SpotPT, SpotPyramix or
 * NuendoSpotWithHandles, or, for any other target, drives the application's import window with
 * simulated keystrokes and the clipboard. File names come from GetFileForSpotXferToPool, and the
 * code steers that call by saving, changing and restoring the shared fields _zoomed, bCopyAlways
 * and the _zoom* bounds around it. A drag starts when the preview mouse-down handler records
 * startDragPoint and MouseMove then calls DoResultsDND; a zero start point means no drag is
 * pending. Deletion runs fill_Delete_Params to gather the rows and choose the id to move to, then
 * passes DeleteParams to WindowDeleteProgress.
 */
using ElveZo.Configuration;
using ElveZo.CustomControls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Windows.Controls;
using ElveZo.Database;
using ElveZo.Util_Sys;
using ElveZo.Delete;
using ElveZo.ID3Fix;
using ElveZo.AmbientNoises;


namespace ElveZo
{
    public partial class WindowMain : Window, IWin32Window
    {
//------See Spot to DAW->------------------------------------------------------------------
        void SpotToTrack()
        {
            // Playback stops before anything is sent, and RegionSpotting supplies the TargetApp
            // settings that every branch reads: the process name, display name, key sequences and
            // import-window titles.
            _SoundPlayer.Stop();
            TargetApp ta = RegionSpotting();

            string importTrackString = "";
            // The import-window title that the keystroke branch looks for depends on the language
            // combo: index 0 picks the English title, index 1 the German one, and any other index
            // leaves the string empty.
            switch (cmbLanguage.SelectedIndex)
            {
                case 0: importTrackString = ta.sImportTrackEng; break;
                case 1: importTrackString = ta.sImportTrackDeutsch; break;
            }
            // GetProcessesByName matches the process name without extension. An empty array means
            // the target is not running, and the first match's main window is the one later
            // brought to the front.
            Process[] foundDAW = Process.GetProcessesByName(ta.sTargetAppProc);
            if (foundDAW.Length == 0)
            {
                Focus();
                // An empty display name is treated as no target chosen, so the two messages tell a
                // stopped application apart from a missing choice on the Options page; both end
                // the method without sending anything.
                if (ta.sTargetApp != "")
                {
                    ShowMessageBox(true, "\r\n          " + ta.sTargetApp + " doesn't appear to be Running!", false);
                    return;
                }
                else
                {
                    ShowMessageBox(true, "\r\n    No Target App is selected on the Options Page!", false);
                    return;
                }
            }

            string transferedFile = "";
            List<SelectedRow> filesToTransfer;
            // The first branch covers five process names compared after ToLower. All of them go
            // through the plugin check and then NuendoSpotWithHandles with an array of pool files.
            if ((ta.sTargetAppProc.ToLower().CompareTo("nuendo5") == 0) || (ta.sTargetAppProc.ToLower().CompareTo("nuendo6") == 0) ||
            (ta.sTargetAppProc.ToLower().CompareTo("cubase5") == 0) | (ta.sTargetAppProc.ToLower().CompareTo("cubase6") == 0) | (ta.sTargetAppProc.ToLower().CompareTo("cubase7") == 0))
            {
                // Without the plugin nothing is sent. A ShowQuestion result of 6 starts
                // installSKI, and the method returns either way, so the user has to start spotting
                // again after installing.
                if (!IsNuendoPluginAvaiable())
                {
                    Focus();
                    if (ShowQuestion("Can't Find " + ta.sTargetApp + " SKI plugin!!" + "\r\n" + "Do you want to install it now?", "") == 6)
                    {
                        installSKI();
                    }
                    return;
                }

                // The array is sized to the selection and filled in the order GetFilesInfo returns
                // the rows, with one pool file per row.
                filesToTransfer = GetFilesInfo();
                string[] filesTransfered = new string[filesToTransfer.Count];
                int index = 0;

                // When zoomed with spot-with-handles checked, no file is prepared here, so every
                // entry of the array is still null when it reaches NuendoSpotWithHandles.
                if (_zoomed)
                {
                    if (!(chkSpotWithHandles.IsChecked == true && chkSpotWithHandles != null))
                    {
                        foreach (SelectedRow selName in filesToTransfer)
                        {
                            filesTransfered[index] = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                            index++;
                        }
                    }
                }
                else
                {
                    foreach (SelectedRow selName in filesToTransfer)
                    {
                        filesTransfered[index] = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                        index++;
                    }
                }

                // The target window is raised only when the spot call reports success and the
                // bring-to-foreground box is checked.
                if (NuendoSpotWithHandles(filesTransfered))
                {
                    if (chkBringToForeground.IsChecked == true)
                    SetForegroundWindow(foundDAW[0].MainWindowHandle);
                }
            }
            else if (ta.sTargetAppProc.ToLower().CompareTo("protools") == 0)
            {
                // The single current row from GetFileInfo is compared by full path with each
                // selected row, so only the matching row can take the window's
                // _zoomStartBytes/_zoomEndBytes range.
                SelectedRow rowFileSelected = GetFileInfo();

                // One SpotPTItem is built per selected row and all of them are sent together by
                // SpotPT. Name is the file to spot, Zoomed with RegionStart and RegionEnd marks a
                // byte range inside it, and Description is the label.
                List<SpotPTItem> bradavanSpotPTItem = new List<SpotPTItem>();
                List<SelectedRow> filesToTransferPT = GetFilesInfo();
                foreach (SelectedRow selName in filesToTransferPT)
                {
                    SpotPTItem spotPTItem = new SpotPTItem();
                    // With cmbItemProTools10 selected, each item is built in two passes. The first
                    // pass handles rows other than the zoomed one from playback markers and
                    // reference mode and may leave Name empty; the second pass fills any empty
                    // Name through the pool.
                    if (cmbItemProTools10.IsSelected)
                    {
                        spotPTItem.Name = "";
                        if (!(_zoomed && rowFileSelected.sFullPath.CompareTo(selName.sFullPath) == 0))
                        {
                            bool bSpotRegion = false;
                            // While playback markers are enabled, a row without a _SoundTimes
                            // entry is dropped by continue, so it is never added to the list and
                            // is not spotted at all.
                            if (!mnuDisablePlaybackMarkers.IsChecked)
                            {
                                if (!_SoundTimes.ContainsKey(selName.id))
                                    continue;
                                if (_SoundTimes[selName.id].isActive)
                                {
                                    if (!mnuDisablePlaybackMarkers.IsChecked)
                                        bSpotRegion = (_SoundTimes[selName.id].Start > 0 || _SoundTimes[selName.id].Length > 0 ? true : false);
                                    _SoundTimes[selName.id].isActive = bSpotRegion;
                                }
                            }
                            if (!bSpotRegion)
                            {
                                // In reference mode a local path is used as it is, while a path
                                // starting with two backslashes (a UNC network path) is copied to
                                // the pool with bCopyAlways forced on. Outside reference mode Name
                                // stays empty and the second pass fills it.
                                if (mnuReferenceFile.IsChecked)
                                {
                                    if (!selName.sFullPath.StartsWith("\\\\"))
                                    {
                                        spotPTItem.Name = selName.sFullPath;
                                    }
                                    else
                                    {
                                        // The saved copy of bCopyAlways is put back right after
                                        // the single call, so the user's setting still holds for
                                        // the rows that follow.
                                        bool tmpcopy = bCopyAlways;
                                        bCopyAlways = true;
                                        spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                        bCopyAlways = tmpcopy;
                                    }
                                }
                            }
                            else
                            {
                                // Calculate runs only while isCalculated is false, before the byte
                                // fields are read. isActive is tested again after it, and only an
                                // entry that is still active is sent as a region.
                                if (!_SoundTimes[selName.id].isCalculated)
                                    _SoundTimes[selName.id].Calculate();
                                if (_SoundTimes[selName.id].isActive)
                                {
                                    // _zoomed is cleared for this one call and the marker range
                                    // goes into RegionStart and RegionEnd. For example, StartBytes
                                    // 48000 and LengthBytes 96000 give RegionStart 48000 and
                                    // RegionEnd 144000.
                                    bool bZoomTemp = _zoomed;
                                    bool bCopyAlwaysTemp = bCopyAlways;
                                    bCopyAlways = true;
                                    _zoomed = false;
                                    spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                    _zoomed = bZoomTemp;
                                    bCopyAlways = bCopyAlwaysTemp;
                                    spotPTItem.Zoomed = true;
                                    spotPTItem.RegionStart = _SoundTimes[selName.id].StartBytes;
                                    spotPTItem.RegionEnd = _SoundTimes[selName.id].StartBytes + _SoundTimes[selName.id].LengthBytes;
                                }
                                else
                                {
                                    if (mnuReferenceFile.IsChecked)
                                    {
                                        if (!selName.sFullPath.StartsWith("\\\\"))
                                        {
                                            spotPTItem.Name = selName.sFullPath;
                                        }
                                        else
                                        {
                                            bool tmpcopy = bCopyAlways;
                                            bCopyAlways = true;
                                            spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                            bCopyAlways = tmpcopy;
                                        }
                                    }
                                }
                            }
                        }

                        // Second pass: every item still unnamed, including the zoomed row and rows
                        // left empty outside reference mode, gets a pool file here.
                        if (spotPTItem.Name == "")
                        {
                            // For the zoomed row with handles checked, the pool call runs with
                            // _zoomed cleared and the window's own zoom byte bounds become the
                            // region. Without handles, the call runs with the zoom left on and no
                            // region is set.
                            if (_zoomed && rowFileSelected.sFullPath.CompareTo(selName.sFullPath) == 0)
                            {
                                if (chkSpotWithHandles.IsChecked == true && chkSpotWithHandles != null)
                                {
                                    bool bZoomTemp = _zoomed;
                                    bool bCopyAlwaysTemp = bCopyAlways;
                                    bCopyAlways = true;
                                    _zoomed = false;
                                    spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                    _zoomed = bZoomTemp;
                                    bCopyAlways = bCopyAlwaysTemp;
                                    spotPTItem.Zoomed = true;
                                    spotPTItem.RegionStart = _zoomStartBytes;
                                    spotPTItem.RegionEnd = _zoomEndBytes;
                                }
                                else
                                {
                                    spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                }
                            }
                            else
                            {
                                // Any row reaching here while markers are enabled passed the
                                // ContainsKey test in the first pass, because rows without an
                                // entry were skipped there by continue.
                                bool bSpotRegion = false;
                                if (!mnuDisablePlaybackMarkers.IsChecked && _SoundTimes[selName.id].isActive)
                                    bSpotRegion = true;

                                if (!bSpotRegion)
                                {
                                    spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                }
                                else
                                {
                                    if (!_SoundTimes[selName.id].isCalculated)
                                        _SoundTimes[selName.id].Calculate();
                                    if (_SoundTimes[selName.id].isActive)
                                    {
                                        bool bZoomTemp = _zoomed;
                                        bool bCopyAlwaysTemp = bCopyAlways;
                                        bCopyAlways = true;
                                        _zoomed = false;
                                        spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                        _zoomed = bZoomTemp;
                                        bCopyAlways = bCopyAlwaysTemp;
                                        spotPTItem.Zoomed = true;
                                        spotPTItem.RegionStart = _SoundTimes[selName.id].StartBytes;
                                        spotPTItem.RegionEnd = _SoundTimes[selName.id].StartBytes + _SoundTimes[selName.id].LengthBytes;
                                    }
                                    else
                                    {
                                        spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without cmbItemProTools10, a zoomed window sends every selected row
                        // through the pool with _zoomed left on and no separate region.
                        if (_zoomed)
                        {
                            spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                        }
                        else
                        {
                            // When not zoomed, each row with an active, nonzero marker gets its
                            // pool file made under a temporary zoom built from that marker.
                            bool bSpotRegion = false;
                            if (!mnuDisablePlaybackMarkers.IsChecked)
                            {
                                // As in the other path, a row without a _SoundTimes entry is left
                                // out of the list while markers are enabled.
                                if (!_SoundTimes.ContainsKey(selName.id))
                                    continue;
                                if (_SoundTimes[selName.id].isActive)
                                {
                                    if (!mnuDisablePlaybackMarkers.IsChecked)
                                        bSpotRegion = (_SoundTimes[selName.id].Start > 0 || _SoundTimes[selName.id].Length > 0 ? true : false);
                                    _SoundTimes[selName.id].isActive = bSpotRegion;
                                }
                            }

                            if (bSpotRegion)
                            {
                                if (!_SoundTimes[selName.id].isCalculated)
                                    _SoundTimes[selName.id].Calculate();
                                if (_SoundTimes[selName.id].isActive)
                                {
                                    bool zoomTemp = _zoomed;
                                    int zoomStartTemp = _zoomStart;
                                    int zoomEndTemp = _zoomEnd;
                                    long zoomStartBytesTemp = _zoomStartBytes;
                                    long zoomEndBytesTemp = _zoomEndBytes;
                                    bool bCopyAlwaysTemp = bCopyAlways;
                                    // The frame bounds come from WF2.Position2Frames, while the
                                    // byte bounds are taken directly: StartBytes 1000 with
                                    // LengthBytes 500 gives _zoomStartBytes 1000 and _zoomEndBytes
                                    // 1500. All six saved fields are restored after the call, so
                                    // the window's own zoom is unchanged.
                                    _zoomStart = WF2.Position2Frames(_SoundTimes[selName.id].Start);
                                    _zoomEnd = WF2.Position2Frames(_SoundTimes[selName.id].Start + _SoundTimes[selName.id].Length);
                                    _zoomStartBytes = _SoundTimes[selName.id].StartBytes;
                                    _zoomEndBytes = _SoundTimes[selName.id].StartBytes + _SoundTimes[selName.id].LengthBytes;
                                    bCopyAlways = true;
                                    _zoomed = true;
                                    spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                    _zoomed = zoomTemp;
                                    _zoomStart = zoomStartTemp;
                                    _zoomEnd = zoomEndTemp;
                                    _zoomStartBytes = zoomStartBytesTemp;
                                    _zoomEndBytes = zoomEndBytesTemp;
                                    bCopyAlways = bCopyAlwaysTemp;
                                }
                                else
                                {
                                    spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                }
                            }
                            else
                            {
                                spotPTItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                            }
                        }
                    }

                    // Unless mnuRegionName is checked, Description is the file name of Name
                    // without its folder or extension; when it is checked, the row's stored
                    // description is used instead.
                    if (!mnuRegionName.IsChecked)
                    {
                        spotPTItem.Description = Path.GetFileNameWithoutExtension(spotPTItem.Name);
                    }
                    else
                    {
                        spotPTItem.Description = selName.sDescription;
                    }

                    // Rows dropped by continue never reach this list, so the list can be shorter
                    // than the selection.
                    bradavanSpotPTItem.Add(spotPTItem);
                }

                // SpotPT's result decides whether the target is raised; a failed spot leaves this
                // window in front.
                if (SpotPT(bradavanSpotPTItem))
                {
                    if (chkBringToForeground.IsChecked == true)
                        SetForegroundWindow(foundDAW[0].MainWindowHandle);
                }
            }
            else if (ta.sTargetAppProc.ToLower().CompareTo("pyramix") == 0)
            {
                // This current row's full path identifies which selected row the window's zoom
                // belongs to in the passes below.
                SelectedRow rowFileSelectedPyramix = GetFileInfo();

                List<SpotPTItem> bradavanSpotPyramixItem = new List<SpotPTItem>();
                List<SelectedRow> filesToTransferPyramix = GetFilesInfo();

                foreach (SelectedRow selName in filesToTransferPyramix)
                {
                    SpotPTItem spotPyramixItem = new SpotPTItem();
                    spotPyramixItem.Name = "";
                    // Pyramix repeats the Pro Tools 10 rules, with two differences: an active
                    // marker counts as a region even with zero start and length, and reference
                    // mode uses each row's own path without a network-share check.
                    if (!(_zoomed && rowFileSelectedPyramix.sFullPath.CompareTo(selName.sFullPath) == 0))
                    {
                        bool bSpotRegion = false;
                        if (!mnuDisablePlaybackMarkers.IsChecked)
                        {
                            // While markers are enabled, a row with no _SoundTimes entry is
                            // skipped and never reaches SpotPyramix.
                            if (!_SoundTimes.ContainsKey(selName.id))
                                continue;
                            if (_SoundTimes[selName.id].isActive)
                            {
                                bSpotRegion = true;
                            }
                        }
                        if (!bSpotRegion)
                        {
                            if (mnuReferenceFile.IsChecked)
                            {
                                // Every unzoomed item in reference mode gets the path of its
                                // own row.
                                spotPyramixItem.Name = selName.sFullPath;
                            }
                        }
                        else
                        {
                            // After Calculate, only an entry that is still active becomes a byte
                            // region of a pool copy. Otherwise reference mode falls back to the
                            // row's own path, and other cases are left for the second pass.
                            if (!_SoundTimes[selName.id].isCalculated)
                                _SoundTimes[selName.id].Calculate();
                            if (_SoundTimes[selName.id].isActive)
                            {
                                bool bZoomTemp = _zoomed;
                                bool bCopyAlwaysTemp = bCopyAlways;
                                bCopyAlways = true;
                                _zoomed = false;
                                spotPyramixItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                _zoomed = bZoomTemp;
                                bCopyAlways = bCopyAlwaysTemp;
                                spotPyramixItem.Zoomed = true;
                                spotPyramixItem.RegionStart = _SoundTimes[selName.id].StartBytes;
                                spotPyramixItem.RegionEnd = _SoundTimes[selName.id].StartBytes + _SoundTimes[selName.id].LengthBytes;
                            }
                            else
                            {
                                if (mnuReferenceFile.IsChecked)
                                {
                                    spotPyramixItem.Name = selName.sFullPath;
                                }
                            }
                        }
                    }

                    // Second pass, as in the previous branch: unnamed items, including the zoomed
                    // row, get a pool file, and with handles checked the zoom bounds are sent as
                    // the region.
                    if (spotPyramixItem.Name == "")
                    {
                        if (_zoomed && rowFileSelectedPyramix.sFullPath.CompareTo(selName.sFullPath) == 0)
                        {
                            if (chkSpotWithHandles.IsChecked == true && chkSpotWithHandles != null)
                            {
                                bool bZoomTemp = _zoomed;
                                bool bCopyAlwaysTemp = bCopyAlways;
                                bCopyAlways = true;
                                _zoomed = false;
                                spotPyramixItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                _zoomed = bZoomTemp;
                                bCopyAlways = bCopyAlwaysTemp;
                                spotPyramixItem.Zoomed = true;
                                spotPyramixItem.RegionStart = _zoomStartBytes;
                                spotPyramixItem.RegionEnd = _zoomEndBytes;
                            }
                            else
                            {
                                spotPyramixItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                            }
                        }
                        else
                        {
                            // A row arriving here with markers enabled already passed the
                            // ContainsKey test in the first pass.
                            bool bSpotRegion = false;
                            if (!(mnuDisablePlaybackMarkers.IsChecked) && _SoundTimes[selName.id].isActive)
                                bSpotRegion = true;

                            if (!bSpotRegion)
                            {
                                spotPyramixItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                            }
                            else
                            {
                                if (!_SoundTimes[selName.id].isCalculated)
                                    _SoundTimes[selName.id].Calculate();
                                if (_SoundTimes[selName.id].isActive)
                                {
                                    bool bZoomTemp = _zoomed;
                                    bool bCopyAlwaysTemp = bCopyAlways;
                                    bCopyAlways = true;
                                    _zoomed = false;
                                    spotPyramixItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                    _zoomed = bZoomTemp;
                                    bCopyAlways = bCopyAlwaysTemp;
                                    spotPyramixItem.Zoomed = true;
                                    spotPyramixItem.RegionStart = _SoundTimes[selName.id].StartBytes;
                                    spotPyramixItem.RegionEnd = _SoundTimes[selName.id].StartBytes + _SoundTimes[selName.id].LengthBytes;
                                }
                                else
                                {
                                    spotPyramixItem.Name = GetFileForSpotXferToPool(ta, selName, "SPOTTED");
                                }
                            }
                        }
                    }

                    if (!mnuRegionName.IsChecked)
                    {
                        spotPyramixItem.Description = Path.GetFileNameWithoutExtension(spotPyramixItem.Name);
                    }
                    else
                    {
                        spotPyramixItem.Description = selName.sDescription;
                    }

                    bradavanSpotPyramixItem.Add(spotPyramixItem);
                }

                //---------------------------------------------
                if (SpotPyramix(bradavanSpotPyramixItem))
                {
                    // The target is raised only after SpotPyramix succeeds and bring-to-foreground
                    // is checked.
                    if (chkBringToForeground.IsChecked == true)
                        SetForegroundWindow(foundDAW[0].MainWindowHandle);
                }
            }
            else
            {
                // Any other target is driven through its own user interface for the single current
                // row. The pool file is prepared first, and an empty result stops the method
                // before any keys are sent.
                int targetWindowHandle1 = 0;
                SelectedRow selectedRowSpot = GetFileInfo();
                transferedFile = GetFileForSpotXferToPool(ta, selectedRowSpot, "SPOTTED");
                if (transferedFile.Length == 0)
                {
                    return;
                }

                // The target is raised unconditionally here because the keystrokes go to whichever
                // window has focus. The fixed 400 ms wait plus iDelay give it time to activate
                // before sKeysSpot1 is sent.
                SetForegroundWindow(foundDAW[0].MainWindowHandle);
                Thread.Sleep(400);

                Thread.Sleep(iDelay);
                System.Windows.Forms.SendKeys.SendWait(ta.sKeysSpot1);
                Thread.Sleep(iDelay);

                // The foreground window after the keys is taken to be the import dialog. Its
                // title, read into a 256-character buffer, must contain the title for the chosen
                // language; otherwise the user is told to check minimising, language or the delay
                // slider.
                targetWindowHandle1 = GetForegroundWindow(); //Refocus on Dialog window

                StringBuilder WindowName = new StringBuilder(256);
                if (GetWindowText(targetWindowHandle1, WindowName, 256) > 0)//If a Window Found!
                {
                    string WindName = WindowName.ToString();
                    if (WindName.Contains(importTrackString))
                    {
                        // sKeysSpot2 is sent first, and then the path is pasted through the
                        // clipboard and confirmed. The user's clipboard text is replaced by this
                        // path.
                        System.Windows.Forms.SendKeys.SendWait(ta.sKeysSpot2);
                        Thread.Sleep(200);                              // added 11/07/13 for FDx
                        // The earlier pool result only decides whether to continue and is replaced
                        // here. Unzoomed reference mode uses the source file itself, unzoomed copy
                        // mode uses CreateName under strTransferPath, and a zoomed window uses
                        // CreateRegionName with _zoomStart and _zoomEnd. For example, a transfer
                        // path C:\Pool with a created name a.wav gives C:\Pool\a.wav.
                        if (!_zoomed && mnuReferenceFile.IsChecked)
                        {
                            transferedFile = selectedRowSpot.sFullPath;
                        }
                        else if (!_zoomed && !mnuReferenceFile.IsChecked)
                        {
                            transferedFile = selectedRowSpot.CreateName(cmbFileNaming.SelectedIndex, settings.strTransferPath.Length);
                            transferedFile = settings.strTransferPath + "\\" + transferedFile;
                        }
                        else
                        {
                            transferedFile = selectedRowSpot.CreateRegionName(cmbFileNaming.SelectedIndex, _zoomStart, _zoomEnd, settings.strTransferPath.Length);
                            transferedFile = settings.strTransferPath + "\\" + transferedFile;
                        }

                        // In SendKeys notation ^v is Ctrl+V and {ENTER} is the Enter key, so the
                        // path is pasted into the focused field and the dialog is accepted.
                        System.Windows.Clipboard.SetText(transferedFile);
                        System.Windows.Forms.SendKeys.SendWait("^v");
                        Thread.Sleep(200);                            // added 11/07/13 for FDx
                        Thread.Sleep(iDelay);
                        System.Windows.Forms.SendKeys.SendWait("{ENTER}");
                        // For the cmbItemPremiere target, three more keystrokes follow, 150 ms
                        // apart: Alt+W, then p, then a comma.
                        if (cmbItemPremiere.IsSelected)
                        {
                            Thread.Sleep(150);
                            System.Windows.Forms.SendKeys.SendWait("%w");
                            Thread.Sleep(150);
                            System.Windows.Forms.SendKeys.SendWait("p");
                            Thread.Sleep(150);
                            System.Windows.Forms.SendKeys.SendWait(",");
                        }
                    }
                    else
                    {
                        ShowMessageBox(true, "      Can't Find " + ta.sTargetApp + " Import Window!!  " + System.Environment.NewLine +
                          "     Is it Minmized?  Wrong DAW Target Language? " + System.Environment.NewLine +
                          "  Try increasing your delay slider on the Options page!", false);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the channels value from GetFileInfo once for each selected grid item and writes the
        /// total into lblTransferPath; with no selection the label shows 0.
        /// </summary>
        private void CountChannelsInResults()
        {
            int channels = 0;
            
            foreach (object obj in dataGridResults.SelectedItems)
            {
                DataRowView drv = (DataRowView)obj;
                SelectedRow sr = GetFileInfo();
                channels += sr.channels;
            }

            this.lblTransferPath.Content = channels.ToString();
        }
//<------------------See Spot to DAW End----------------------------------------------------

//------------------Browser Menu Actions------------------------------------------------------
        private void mnuBrowserDeleteFiles_Click(object sender, RoutedEventArgs e)
        {
            // The browser menu is hidden first. Files are deleted only when ShowQuestion returns
            // 6, and the grid's ItemsSource is then bound afresh to treeBrowser's
            // SelectedItem.Files so it lists the folder again after the delete.
            HideBrowserMenuRight_BeginStoryboard.Storyboard.Begin();
            int iResult = ShowQuestion("Are you sure you want to Delete the Selected File(s)?", "");
            if (iResult == 6)
            {
                DeleteFiles();

                System.Windows.Data.Binding b = new System.Windows.Data.Binding("SelectedItem.Files");
                b.Source = treeBrowser;
                dgdBrowser.SetBinding(ItemsControl.ItemsSourceProperty, b);
            }
        }

        //------------------------Delete Record with or without files --------------------------------
        // >= 1 files associated with parms.id  
        int fill_Delete_Params(ref DeleteParams parms)
        {
            // Builds a lookup from folder plus filename to table row, adding a trailing backslash
            // to any non-empty folder. For example, folder C:\Sfx with filename a.wav gives the
            // key C:\Sfx\a.wav. When two rows give the same key, the first row is kept.
            List<SelectedRow> selectedRows = GetFilesInfo();
            Dictionary<string, DataRow> dictFullnames = new Dictionary<string, DataRow>();

            foreach (DataRow dr in _SoundDataTable.Rows)
            {
                string folder = dr["folder"].ToString();
                folder = folder.Trim();
                if (folder.Length > 0 && !folder.EndsWith("\\"))
                    folder = folder + "\\";
                string filename = dr["filename"].ToString();
                string fullname = folder + filename;
                if (!dictFullnames.ContainsKey(fullname))
                    dictFullnames.Add(fullname, dr);
            }
            // parms.id starts at -1 and ends as the id of the last selected row whose full path
            // exactly matches a key; the default string comparer is case-sensitive. It stays -1
            // when nothing matched.
            parms.id = -1;
            foreach (SelectedRow sr in selectedRows)
            {
                if (dictFullnames.ContainsKey(sr.sFullPath))
                {
                    DataRow dr = dictFullnames[sr.sFullPath];
                    parms.deletedRows.Add(dr);
                    parms.id = Convert.ToInt32(dr["id"].ToString());
                }
            }
            {
              // The grid is then scanned for the row after the one with parms.id. If such a row
              // exists, parms.id becomes its id and bFound2 is set; for example, grid ids 4, 7, 9
              // with parms.id 7 end with parms.id 9. If the matched row is last or not shown,
              // parms.id is unchanged and bFound2 is not set here.
              bool bFound1 = false;
              foreach (DataRowView drv in dataGridResults.Items)
              {
                DataRow dr = (DataRow)drv.Row;
                int id = Convert.ToInt32(dr["id"].ToString());
                if (!bFound1)
                  {
                  if (id == parms.id)
                    bFound1 = true;            
                }
                else
                {
                  parms.id = id;
                  parms.bFound2 = true;
                  break;
                }
              }
            }
            // Callers treat a return of 0 as nothing to delete and stop before opening the
            // progress dialog.
            return parms.deletedRows.Count;
        }
        
        //  4/2/2016  no files,  even if mnu_Delete is true, 
        //  deleting all-files is only done in tae task 'delete files (perm)'
        //  See doAllFiles, doAllRecords, doOneRecordOrFile for 3 cases
        //  see WindowDeleteProgress.cs
        void deleteDatabaseRecordsAndFiles(ref DeleteParams parms)
        {
            // Playback is stopped softly before the progress dialog opens. ShowDialog blocks until
            // the dialog closes, and parms is handed to its constructor by reference.
            _SoundPlayer.StopSoft();
            WindowDeleteProgress dlgProgress = new WindowDeleteProgress(ref parms);
            dlgProgress.ShowDialog();
        }

        private void mnu_DeleteRecord_Click(object sender, RoutedEventArgs e)
        {            
          // Deletion needs the DELETE right checked through dbc; without it the click does nothing
          // at all.
          if (ChkPrevileges("DELETE", dbc))
            {
              HideMainMenu_BeginStoryboard.Storyboard.Begin();
              int iResult = ShowQuestion("Are you sure you want to Delete the Selected Record(s)?", "");
              if (iResult != 6)
                  return;
              DeleteParams parms = new DeleteParams();
              // bDeleteFiles false removes database records only; the permanent delete handler
              // below sets it to true.
              parms.bDeleteFiles = false;
              int c = fill_Delete_Params(ref parms);
              if (c == 0)
                  return;
              deleteDatabaseRecordsAndFiles(ref parms);                 // records only
              //----------------------------------------------------------------------
              System.Windows.Input.Keyboard.Focus(dataGridResults);
          }
        }

        private void mnu_DeleteFile_Click(object sender, RoutedEventArgs e)
          { // mnu delete tooltip="Delete Record(s) and File(s)"
          if (ChkPrevileges("DELETE", dbc))
            {
              // The permanent delete runs only while preflag is 0; otherwise the click does
              // nothing and the menu stays open.
              if (preflag == 0)                           // 8/23/18
              {
                HideMainMenu_BeginStoryboard.Storyboard.Begin();
                int iResult = ShowQuestion("Are you sure you want to Delete the Selected File(s) Permanently?", "");
                if (iResult != 6)
                    return;
                DeleteParams parms = new DeleteParams();
                parms.bDeleteFiles = true;
                int c = fill_Delete_Params(ref parms);
                if (c == 0)
                    return;
                deleteDatabaseRecordsAndFiles(ref parms);                 // records and files  
                System.Windows.Input.Keyboard.Focus(dataGridResults);
                }
            }
        }
        //---------------------------------------------------------------------------------------------



        private void mnuXferToPool_Click(object sender, RoutedEventArgs e)
        {
            // Both menus are hidden before XferToPool runs.
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            HideMenuTaglist_BeginStoryboard.Storyboard.Begin();
            XferToPool();
        }

        //---------------Tweaking  controls faked as buttons------------ >
        private void anyControl_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // bFocus tracks whether one of the controls wired to these handlers holds keyboard
            // focus, and gaining focus also calls HideMru.
            bFocus = true;
            HideMru();
        }

        private void anyControl_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            bFocus = false;
        }

        private void sliderDelay_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the delay slider puts its label text back to "delay".
            lblDelay.Content = "delay";
        }

        private childItem FindVisualChild<childItem>(DependencyObject obj)
             where childItem : DependencyObject
        {
            // Depth-first search: each child is tested before its own subtree, and the first match
            // in that order is returned. The result is null when no descendant has the requested
            // type.
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

        private void dataGridResults_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TabState = 0; //Reset TabState so that drag and drop does not mix up between tabs instead of datagrid.
            if (e.OriginalSource is System.Windows.Forms.ScrollBar) // added 8/16/13 for V3 DnD drag and drop allowing aggressive scroll bar usage.
            {
                // A zero start point is the marker MouseMove checks, so a press on a scroll bar or
                // outside any row never starts a drag.
                startDragPoint.X = startDragPoint.Y = 0;
                return;
            }

            Microsoft.Windows.Controls.DataGridRow row = UIHelpers.TryFindFromPoint<Microsoft.Windows.Controls.DataGridRow>((UIElement)sender, e.GetPosition(dataGridResults));
            if (row == null)
            {
                startDragPoint.X = startDragPoint.Y = 0;
                return;
            }
            // The position is taken relative to the window (null), the same reference MouseMove
            // uses when it compares against this point.
            startDragPoint = e.GetPosition(null); 
            // With IsV4 and dim-played on, the row container at SelectedIndex gets the
            // DataGridRowDimmed style. Because this is a preview handler, that index is the
            // selection before the click is processed; index 0 is left alone, and a row that is
            // not realised yields no container.
            if ((IsV4) && (mnuDimPlayedRecords.IsChecked))
            {
                Microsoft.Windows.Controls.DataGridRow d = (Microsoft.Windows.Controls.DataGridRow)dataGridResults.ItemContainerGenerator.ContainerFromIndex(dataGridResults.SelectedIndex);
                Style st = this.FindResource("DataGridRowDimmed") as System.Windows.Style;

                if (dataGridResults.SelectedIndex != 0 && d != null)//Removed dimmed style for empty rows created by infinite scroll. 
                    d.Style = st; //Apply dimmed style.
            }
        }


        /// <summary>
        /// Collects file paths from the tab named by TabState (0 results, 1 taglist, 3 browser, 4
        /// peek) and starts a file drag with them; CNTRL true takes only the checked taglist rows.
        /// It returns false when nothing was gathered, which leaves the mouse event unhandled.
        /// </summary>
        private bool DoResultsDND(bool CNTRL)
        {
            _SoundPlayer.Stop();
            List<string> bradavanStringOfFiles = new List<string>();
            //Just drop the mouse on the datagrid anywhere to Pool any/all selections
            if (TabState == 0 && CNTRL == false) //Results Tab DND & Ctrl + C and Ctrl + X (the latter used for Premiere) 
            {
                if (dataGridResults.SelectedItems.Count == 0) return false;
                foreach (DataRowView row in dataGridResults.SelectedItems)
                {
                    string folder = Convert.ToString(row.Row["folder"].ToString());
                    folder = folder.Trim();
                    if (folder.Length > 0 && !folder.EndsWith("\\"))
                        folder = folder + "\\";
                    string filename = Convert.ToString(row.Row["filename"].ToString());
                    // substPath maps the stored folder before the existence check, and rows whose
                    // file is missing are left out without any message.
                    string fullPath = (substPath(folder) + filename);
                    if (File.Exists(fullPath))
                        bradavanStringOfFiles.Add(fullPath);
                }
            }

            if (TabState == 1 || CNTRL) //Taglist Tab DND && Ctrl + X (the latter used for Premiere) 
            {
                foreach (DataRow row in taglistFiles.Rows)
                {
                    // Taglist names are trimmed and upper-cased. Each checked row (column "_") is
                    // unchecked as it is taken, so the next drag does not include it again.
                    string sFullPath = row["Name"].ToString().Trim().ToUpper();
                    bool bDoDrag = Convert.ToBoolean(row["_"]);
                    if (bDoDrag && File.Exists(sFullPath))
                    {
                        row["_"] = false;
                        bradavanStringOfFiles.Add(sFullPath);
                    }
                }
            }
            
            if (TabState == 3 && CNTRL == false) //Browser Tab DND & Ctrl + C and Ctrl + X (the latter used for Premiere) 
            {
                // Browser files are first copied to the transfer path, and the pool copy rather
                // than the original is dragged; an empty returned path skips that file.
                if (dgdBrowser.SelectedItems.Count == 0 && TabState == 3) 
                    return false;

                foreach (FileInfo fi in dgdBrowser.SelectedItems)
                {
                    SelectedRow sr = new SelectedRow();
                    sr.sSourceFilename = fi.Name;
                    sr.sFolder = fi.DirectoryName;
                    sr.sDescription = Path.GetFileNameWithoutExtension(fi.Name);
                    string sPoolPath = CopyFileToTransferPath(sr);
                    if (sPoolPath.Length > 0)
                    {
                        if (File.Exists(sPoolPath))
                            bradavanStringOfFiles.Add(sPoolPath);
                    }
                }
            }

            if (TabState == 4 && CNTRL == false)   //Peek Tab for Clicked File
            {
                // The peek item's tooltip is split on newlines. With two or more lines the second
                // line is the path, otherwise the only line is; _bCopiedToTransfer stays true only
                // when there were two or more lines.
                char[] delimiterChars = { '\n' };
                TreeItemDelete tid = treePeekTree.SelectedItem as TreeItemDelete;
                if (tid == null)
                    return false;
                string[] details = tid.ToolTip.ToString().Split(delimiterChars);
                int PlayItemNumber = 0;
                if (details.Length > 1)
                    PlayItemNumber = 1;
                _bCopiedToTransfer = ((details.Length > 1) && _bCopiedToTransfer);
                FileInfo fi = new FileInfo(details[PlayItemNumber]);
                if (fi.Exists)
                    bradavanStringOfFiles.Add(details[PlayItemNumber]);
            }

            //Common Final DnD DataGrid Code
            TargetApp ta = RegionSpotting();
            // If the target is running and bring-to-foreground is checked, it is raised before the
            // drag starts so it is in front to receive the drop.
            Process[] foundDAW = Process.GetProcessesByName(ta.sTargetAppProc);
            if (foundDAW.Length > 0)
            {
                if (chkBringToForeground.IsChecked == true)
                    SetForegroundWindow(foundDAW[0].MainWindowHandle);
            }

            if (bradavanStringOfFiles.Count == 0)
                return false;
            // A single file not already copied is replaced by a pool copy of GetFileInfo's current
            // row, whichever tab supplied the path.
            if (bradavanStringOfFiles.Count == 1 && !_bCopiedToTransfer) //So that we do not need to copy files again if already done by above code.
            {
                SelectedRow sr = GetFileInfo();
                string sPoolPath = CopyFileToTransferPath(sr);
                bradavanStringOfFiles.Clear();
                bradavanStringOfFiles.Add(sPoolPath);
            }

            String[] files = bradavanStringOfFiles.ToArray();
            // DataFormats.FileDrop with a string array is the standard shell file list. DoDragDrop
            // blocks until the drop ends, and copy is the only effect offered.
            string draggedFile = System.Windows.DataFormats.FileDrop;
            System.Windows.DataObject dobj = new System.Windows.DataObject(draggedFile, files);
            DragDrop.DoDragDrop(dataGridResults, dobj, System.Windows.DragDropEffects.Copy);

            // After the drag, drags from any tab other than peek record the transferred file in
            // the peek tree; peek drags skip this because their file came from that tree.
            if (TabState != 4)
                PeekTreeTransferedFileAdd();

            return true;
        }

        private void dataGridResults_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A zero start point means no drag is pending, as set by the mouse-down handler.
            if (startDragPoint.X == 0 && startDragPoint.Y == 0)
                return;
            Point mousePos = e.GetPosition(null);
            Vector diff = startDragPoint - mousePos;
            // Both axes must move more than 0.05 units while the left button is held, so a purely
            // horizontal or vertical move does not start a drag. e.Handled takes DoResultsDND's
            // result.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && Math.Abs(diff.X) > 0.05d
              && Math.Abs(diff.Y) > 0.05d)
            {
                e.Handled = DoResultsDND(false);
            }
        }
        
        private void mnuAddToTaglist_Click(object sender, RoutedEventArgs e)
        {
            HideMainMenu_BeginStoryboard.Storyboard.Begin();
            AddToTaglist();
        }

        void AddToTaglist()
        {
            // Only the results tab (TabState 0) is handled; on every other tab the call does
            // nothing.
            if (TabState == 0)
            {
                _SoundPlayer.StopSoft();
                if (dataGridResults.SelectedItems.Count == 0)
                    return;
                List<SelectedRow> bradavanToTagThese = new List<SelectedRow>();
                foreach (DataRowView row in dataGridResults.SelectedItems)
                {
                    int id = Convert.ToInt32(row.Row["id"].ToString());
                    string folder = Convert.ToString(row.Row["folder"].ToString());
                    folder = folder.Trim();
                    if (folder.Length > 0 && !folder.EndsWith("\\"))
                        folder = folder + "\\";
                    string filename = Convert.ToString(row.Row["filename"].ToString());
                    string fullPath = (substPath(folder) + filename);
                    string description = Convert.ToString(row.Row["description"].ToString());
                    if (System.IO.File.Exists(fullPath))
                    {
                        SelectedRow sr = new SelectedRow();
                        sr.id = id;
                        sr.sFolder = substPath(folder);
                        sr.sSourceFilename = filename;
                        sr.sDescription = description;
                        // The taglist's item style is set to ListViewItemStyle1 whenever at least
                        // one selected file exists on disk.
                        bradavanTaglist.ItemContainerStyle = (Style)this.FindResource("ListViewItemStyle1");
                        bradavanToTagThese.Add(sr);
                    }
                }
                if (bradavanToTagThese.Count == 0) return;

                    // With more than one file, _zoomed is cleared so CopyFileToTransferPath runs
                    // unzoomed for each file, and it is restored after the loop; a single file
                    // keeps the current zoom.
                    bool bZoomTemp = _zoomed;
                    if (bradavanToTagThese.Count > 1)
                        _zoomed = false;
                    foreach (SelectedRow sr in bradavanToTagThese)
                    {
                        // Each file whose copy returns a non-empty path is added to the taglist
                        // with its description, and the TAGGED!! notice plays once for every file
                        // added.
                        string poolFile = CopyFileToTransferPath(sr);
                        if (poolFile.Length > 0)
                        {
                            AddTagListFile(poolFile, sr.sDescription, true);
                            lblInfo.Content = "TAGGED!!";
                            InfoAnimation_BeginStoryboard.Storyboard.Begin();
                        }
                    }
                    _zoomed = bZoomTemp;
            }
        }
        
    }
}

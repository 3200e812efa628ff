/*
 * Keeps the dock layout, the shared panels and the playback readout in step with what the user is
 * doing. AddFactoryEvents hooks the dock factory so that activating or focusing a dockable sets
 * the shared singleton view models, the menu actions and TabState. TabState then picks where
 * GetSelectedFileLengthInBytes reads the selected sound's sample rate, length and channels.
 * timerUpdate_Tick uses that estimate as the total length while an HTTP source is still
 * downloading. Each tick reads the mixer position into the shared pos and len fields and queues
 * time-display and meter updates on the main-thread scheduler. The sidebar and QAP toggles flip a
 * visibility flag and insert or remove the matching dock through elvezoFactory.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.MenuBinding;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Services;
using elvezo.Tcp;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.Tools;
using elvezo.Views.Tools;
using elvezo.WPFSoundVisualizationLib;
using Dock.Avalonia.Controls;
using Dock.Avalonia.Internal;
using Dock.Model.Avalonia;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Avalonia.Core;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using Dock.Model.Mvvm;
using Dock.Model.Mvvm.Controls;
using HarfBuzzSharp;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.BassWasapi;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.BassWasapi;
using elvezo.Model.Enum;
using System.Security.Cryptography;
using elvezo.Database;


namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
    /// <summary>
    /// Attaches one handler per factory event, so calling this twice on the same factory attaches a
    /// second copy of every handler.
    /// </summary>
    private void AddFactoryEvents(IFactory factory)
    {
        factory.DockableDeactivated += (_, args) =>
        {
        };
        // Activation drives which panels and menu actions are live, and it also sets TabState in
        // the block further down.
        factory.ActiveDockableChanged += (_, args) =>
        {
            ResultsViewModel? rvm = args.Dockable as ResultsViewModel;
            if (rvm != null)
            {
                // The activated results view becomes the shared ResultsViewModel.Instance, which
                // other code reads, including the Taglist branch below and
                // GetSelectedFileLengthInBytes.
                ResultsViewModel.Instance = rvm;

                SearchBarViewModel.Instance.IsEnableSearchPanel = true;

                // The pitch slider is shown only when neither sampler mode nor trigger mode is on;
                // this check is repeated wherever the slider is turned back on.
                if (!InfoStripViewModel.Instance.IsSamplerMode && !InfoStripViewModel.Instance.IsTriggerMode)
                {
                    PitchSliderViewModel.Instance.IsVisiblePanel = true;
                }

                CommandBarViewModel.Instance.IsVisiblePanel = true;
                MainMenuService.Instance.Action_Add_To_Taglist.IsEnabled = true;
                MainMenuService.Instance.Action_Play_Random_Sound.IsEnabled = true;
                CommandBarViewModel.Instance.SetVisibleTaglistButton(true);

                // RecallStatus runs last, after the shared panels and menu actions have been
                // enabled for this results view.
                rvm.RecallStatus();
            }
            else if (args.Dockable is TaglistViewModel || args.Dockable is OptionsViewModel)
            {
                // Taglist and Options both switch off the search panel, the pitch slider, the
                // command bar, the two menu actions and the taglist button.
                SearchBarViewModel.Instance.IsEnableSearchPanel = false;
                PitchSliderViewModel.Instance.IsVisiblePanel = false;
                CommandBarViewModel.Instance.IsVisiblePanel = false;
                MainMenuService.Instance.Action_Add_To_Taglist.IsEnabled = false;
                MainMenuService.Instance.Action_Play_Random_Sound.IsEnabled = false;
                CommandBarViewModel.Instance.SetVisibleTaglistButton(false);

                // For the taglist, the pitch slider is re-shown under the same mode check, and
                // FirstSearch runs on whichever results view was last made
                // ResultsViewModel.Instance.
                if (args.Dockable is TaglistViewModel)
                {
                    if (!InfoStripViewModel.Instance.IsSamplerMode && !InfoStripViewModel.Instance.IsTriggerMode)
                    {
                        PitchSliderViewModel.Instance.IsVisiblePanel = true;
                    }

                    // Results Cache control
                    ResultsViewModel.Instance.FirstSearch();

                }

            }

            // This runs after the block above. Options, results and any other dockable map to
            // TAB_RESULTS; the waveform and QAP tools keep the current state.
            if (args.Dockable is TaglistViewModel)
            {
                // The taglist turns the command bar back on here, after the branch above hid it,
                // so the taglist ends with the command bar visible.
                TabState = TabStateEnum.TAB_TAGS;
                CommandBarViewModel.Instance.IsVisiblePanel = true;
            }
            else if (args.Dockable is NodeTreeViewModel || args.Dockable is CommonTreeDataGridViewModel)
            {
                TabState = TabStateEnum.TAB_NODETREE;
            }
            else if (!(args.Dockable is WaveformViewModel) && !(args.Dockable is QAPViewModel))
            {
                TabState = TabStateEnum.TAB_RESULTS;
            }
        };
        // Focus first resets the three focus flags to their defaults: results focusable, markers
        // and details not. The Markers and Details branches at the end override this, so after any
        // focus change exactly one of the three flags that exist is true.
        factory.FocusedDockableChanged += (_, args) =>
        {
            if (ResultsViewModel.Instance != null)
                ResultsViewModel.Instance.IsResultsFocusable = true;
            if (MarkersViewModel.Instance != null)
                MarkersViewModel.Instance.IsMarkerFocusable = false;
            if (DetailsViewModel.Instance != null)
                DetailsViewModel.Instance.IsDetailsFocusable = false;



            // This mirrors the activation handler but only touches the search panel and the two
            // menu actions; the pitch slider and the command bar keep their state.
            if (args.Dockable is ResultsViewModel)
            {
                SearchBarViewModel.Instance.IsEnableSearchPanel = true;
                MainMenuService.Instance.Action_Add_To_Taglist.IsEnabled = true;
                MainMenuService.Instance.Action_Play_Random_Sound.IsEnabled = true;
            }
            else if (args.Dockable is TaglistViewModel || args.Dockable is OptionsViewModel)
            {
                SearchBarViewModel.Instance.IsEnableSearchPanel = false;
                MainMenuService.Instance.Action_Add_To_Taglist.IsEnabled = false;
                MainMenuService.Instance.Action_Play_Random_Sound.IsEnabled = false;
            }

            // Same TabState mapping as on activation, so TabState follows whichever of the two
            // events fired last.
            if (args.Dockable is TaglistViewModel)
            {
                TabState = TabStateEnum.TAB_TAGS;
            }
            else if (args.Dockable is NodeTreeViewModel || args.Dockable is CommonTreeDataGridViewModel)
            {
                TabState = TabStateEnum.TAB_NODETREE;
            }
            else if (!(args.Dockable is WaveformViewModel) && !(args.Dockable is QAPViewModel))
            {
                TabState = TabStateEnum.TAB_RESULTS;
            }


            // The taglist file watcher runs only while the taglist has focus; focusing any other
            // dockable stops it.
            if (args.Dockable is TaglistViewModel)
            {
                TaglistViewModel.Instance.StartFileWatcher();
            }
            else
            {
                TaglistViewModel.Instance.StopFileWatcher();
            }

            if (args.Dockable is ProcessViewModel)
            {
                elvezo.Helper.Utils.DeepLogWrite("*** PROCESS TAB ACTIVATED *** - Refreshing presets with temporary file watcher");
                ProcessViewModel.Instance.RefreshPresetsWithTemporaryFileWatcher();
            }

            // Metadata chunks are redisplayed every time the metadata pane gains focus.
            if (args.Dockable is MetadataViewModel)
                MetadataViewModel.Instance.DisplayMetaChunks();

            // Markers focus leaves only the marker flag true.
            if (args.Dockable is MarkersViewModel)
            {
                if (ResultsViewModel.Instance != null)
                    ResultsViewModel.Instance.IsResultsFocusable = false;
                if (MarkersViewModel.Instance != null)
                    MarkersViewModel.Instance.IsMarkerFocusable = true;
                if (DetailsViewModel.Instance != null)
                    DetailsViewModel.Instance.IsDetailsFocusable = false;
            }

            // Details focus leaves only the details flag true.
            if (args.Dockable is DetailsViewModel)
            {
                if (ResultsViewModel.Instance != null)
                    ResultsViewModel.Instance.IsResultsFocusable = false;
                if (MarkersViewModel.Instance != null)
                    MarkersViewModel.Instance.IsMarkerFocusable = false;
                if (DetailsViewModel.Instance != null)
                    DetailsViewModel.Instance.IsDetailsFocusable = true;
            }
        };

        // The node tree's context menu item for this dockable's Id is marked as present here and
        // as absent in DockableClosed; DockableRemoved only logs.
        factory.DockableAdded += (_, args) =>
        {
            elvezo.Helper.Utils.DeepLogWrite($"[DockableAdded] {args.Dockable?.Title}");
            NodeTreeView.Instance?.UpdateContextMenuItem(args.Dockable?.Id, true);
        };

        factory.DockableRemoved += (_, args) =>
        {
            elvezo.Helper.Utils.DeepLogWrite($"[DockableRemoved] {args.Dockable?.Title}");
        };

        factory.DockableClosed += (_, args) =>
        {
            elvezo.Helper.Utils.DeepLogWrite($"[DockableClosed] {args.Dockable?.Title}");
            NodeTreeView.Instance?.UpdateContextMenuItem(args.Dockable?.Id, false);
        };

        // This and the remaining window and dockable handlers only write the title to the deep
        // log; a null dockable or window gives an empty title in the log line.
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
    /// Closes the root layout only if it is an IDock and its Close command allows it right now;
    /// otherwise nothing happens.
    /// </summary>
    public void CloseLayout()
    {
        var layout = Layout;
        if (layout is IDock dock)
        {
            if (dock.Close.CanExecute(null))
            {
                dock.Close.Execute(null);
            }
        }
    }

    /// <summary>
    /// Set DOCK layout to reset
    /// </summary>
    /// <param name="obj"></param>
    public void OnResetLayout(string obj)
    {
        // int.TryParse writes 0 to reset_state when obj is not a number (null or "abc" both give
        // index 0), while "2" gives index 2.
        int reset_state = 1;
        int.TryParse(obj, out reset_state);

        if (Layout != null)
        {
            // The current layout is closed before a new one is built, so its dockables go through
            // the close path first.
            if (Layout.Close.CanExecute(null))
            {
                Layout.Close.Execute(null);
            }
        }

        // The index is stored in the main options before reloading. If Layout is null, the index
        // is still saved but no layout is rebuilt. The order is: reload in the factory, InitLayout
        // on the new Layout, InitializeDock with the edit-panel option, then navigate to Home.
        if (_factory is elvezoFactory bf)
        {
            _MainOption.LayoutIndex = reset_state;
            if (Layout is not null)
            {
                bf.ReloadLayout();   // This also resets Layout grid in factory
                Factory?.InitLayout(Layout);
                InitializeDock(elvezoOptions.Instance.MainOption.IsEditPanelLayout);
                Layout?.Navigate.Execute("Home");
            }
        }
    }

    /// <summary>
    /// A bool param is used as is, and any string other than "False" counts as true; other types,
    /// including null, count as false. When the result is true and Utils.HasFocus is set, the
    /// toggle is skipped.
    /// </summary>
    public void OnHideShowLeftSidebar(object param)
    {
        bool direct = false;
        if (param is bool) { direct = (bool)param; }
        else if (param is string) { direct = (string)param != "False"; }
        if (direct)
        {
            if (Utils.HasFocus)
            {
                return;
            }
        }

        if (this._factory is elvezoFactory f)
        {
            // The isVisibleNodeTree field, not the dock tree, decides whether to remove or insert,
            // and the new state is copied into the saved option.
            if (isVisibleNodeTree)
            {
                f.RemoveNodeTreeDock();
                isVisibleNodeTree = false;
                elvezoOptions.Instance.MainOption.IsVisibleLeftPanel = false;
            }
            else
            {
                f.InsertNodeTreeDock();
                isVisibleNodeTree = true;
                elvezoOptions.Instance.MainOption.IsVisibleLeftPanel = true;
            }
        }
    }

    /// <summary>
    /// Same logic as the left sidebar, but for the details dock, using isVisibleDetails and
    /// IsVisibleRightPanel.
    /// </summary>
    public void OnHideShowRightSidebar(object param)
    {
        bool direct = false;
        if (param is bool) { direct = (bool)param; }
        else if (param is string) { direct = (string)param != "False"; }
        if (direct)
        {
            if (Utils.HasFocus)
            {
                return;
            }
        }

        if (this._factory is elvezoFactory f)
        {
            if (isVisibleDetails)
            {
                f.RemoveDetailsDock();
                isVisibleDetails = false;
                elvezoOptions.Instance.MainOption.IsVisibleRightPanel = false;
            }
            else
            {
                f.InsertDetailsDock();
                isVisibleDetails = true;
                elvezoOptions.Instance.MainOption.IsVisibleRightPanel = true;
            }
        }
    }

    public void OnHideShowQAP(object param = null)
    {
        // QAP is disabled for Sampler and Trigger modes
        if (Version <= VersionControl.TRIGGER)
        {
            return;
        }

        // Unlike the sidebar toggles, direct starts as true, so a call with no argument still
        // gives up while Utils.HasFocus is set.
        var direct = true;
        if (param is bool b)
            direct = b;
        else if (param is string s)
            direct = s != "False";

        if (direct)
        {
            if (Utils.HasFocus)
            {
                return;
            }
        }

        if (this._factory is elvezoFactory f)
        {
            // The saved option IsVisibleQAP itself is the toggle state; hiding also calls ResetQAP
            // on the existing QAP view model, if there is one.
            if (_MainOption.IsVisibleQAP)
            {
                f.RemoveQAPDock();
                _MainOption.IsVisibleQAP = false;
                if (QAPViewModel.Instance != null)
                    QAPViewModel.Instance.ResetQAP();
            }
            else
            {
                f.InsertQAPDock();
                _MainOption.IsVisibleQAP = true;
            }
        }
    }


    /// <summary>
    /// Estimates the byte length as sample rate × seconds × channels × 2, which is two bytes per
    /// sample whatever the bit depth. For example, 44100 Hz, 10.0 s and 2 channels give 882000, and
    /// ×2 gives 1,764,000 bytes. The cast to long cuts off the fraction before doubling, and a null
    /// svm gives 0.
    /// </summary>
    public long GetFileLengthInBytes(SoundViewModel svm)
    {
        long filelength = 0;

        if (svm != null)
        {
            int bits = (int)svm.bit_depth.Value;
            int samplerate = (int)svm.sample_rate.Value;
            double length = (double)svm.length.Value;
            int channels = (int)svm.channels.Value;

            filelength = ((long)(samplerate * length * channels) * 2);
        }

        return filelength;
    }

    //
    // Get length of file in TaglistView's SelectedSounds[0]
    //
    public long GetFileLengthInBytes(TagViewModel tvm)
    {
        long filelength = 0;

        if (tvm != null)
        {
            int bits = tvm.TagModel.bit_depth;
            int samplerate = tvm.TagModel.sample_rate;
            double length = tvm.TagModel.length;
            int channels = tvm.TagModel.channels;

            filelength = ((long)(samplerate * length * channels) * 2);
        }

        return filelength;
    }

    //
    // EXPLORER CLICK & DRAG
    //
    public long GetFileLengthInBytes(elvezo.Model.TagModel tvm)
    {
        long filelength = 0;

        if (tvm != null)
        {
            int bits = tvm.bit_depth;
            int samplerate = tvm.sample_rate;
            double length = tvm.length;
            int channels = tvm.channels;

            filelength = ((long)(samplerate * length * channels) * 2);
        }

        return filelength;
    }

    /// <summary>
    /// TabState picks the source: the results view's selected sound, the first selected tag, or
    /// this view model's SelectedSound for the node tree. Any other TabState, or a missing
    /// selection, gives 0. The byte count uses the same two-bytes-per-sample formula.
    /// </summary>
    public long GetSelectedFileLengthInBytes()
    {
        long filelength = 0;

        if (this.TabState == TabStateEnum.TAB_RESULTS)
        {
            // If sample_rate, length or channels is missing, this logs a warning and gives 0
            // instead of reading .Value.
            SoundViewModel sound = ResultsViewModel.Instance.SelectedSound;
            if (sound != null)
            {
                // Log missing required audio properties
                if (!sound.sample_rate.HasValue || !sound.length.HasValue || !sound.channels.HasValue)
                {
                    elvezo.Helper.Utils.LogWrite(LogEventType.Warning, "GetSelectedFileLengthInBytes: Missing required audio properties in TAB_RESULTS");
                    return filelength;
                }

                int samplerate = (int)sound.sample_rate.Value;
                double length = sound.length.Value;
                int channels = (int)sound.channels.Value;

                filelength = ((long)(samplerate * length * channels) * 2);
            }
        }
        else if (this.TabState == TabStateEnum.TAB_TAGS)
        {
            List<TagViewModel> tags = TaglistViewModel.Instance.SelectedSounds;
            // A null or empty tag selection gives 0 before index 0 is read.
            if (tags == null || tags.Count == 0) return filelength;
            TagViewModel sound = tags[0];

            if (sound != null)
            {
                int bits = sound.TagModel.bit_depth;
                int samplerate = sound.TagModel.sample_rate;
                double length = sound.TagModel.length;
                int channels = sound.TagModel.channels;

                filelength = ((long)(samplerate * length * channels) * 2);
            }
        }
        else if (this.TabState == TabStateEnum.TAB_NODETREE)
        {
            // The node-tree branch does the same HasValue check as the results branch, but writes
            // to the deep log instead of logging a warning.
            SoundViewModel? sound = SelectedSound;
            if (sound == null) return filelength;

            // Log missing required audio properties
            if (!sound.sample_rate.HasValue || !sound.length.HasValue || !sound.channels.HasValue)
            {
                elvezo.Helper.Utils.DeepLogWrite("GetSelectedFileLengthInBytes: Missing required audio properties (sample_rate, length, or channels)");
                return filelength;
            }

            int samplerate = (int)sound.sample_rate.Value;
            double length = sound.length.Value;
            int channels = (int)sound.channels.Value;

            filelength = ((long)(samplerate * length * channels) * 2);
        }

        return filelength;
    }

    /// <summary>
    /// Determine if seconds is a valid DateTime
    /// </summary>
    /// <param name="seconds"></param>
    /// <returns></returns>
    private bool IsRangeSecondsValue(double seconds)
    {
        DateTime today = DateTime.Today;
        DateTime minimum = DateTime.MinValue;
        DateTime maximum = DateTime.MaxValue;
        return (seconds >= (minimum - today).TotalSeconds) && (seconds <= (maximum - today).TotalSeconds);
    }


    /// <summary>
    /// Runs once per timer tick: it reads position and length for stream 0, rewinds at the end, and
    /// queues the display updates on the main-thread scheduler. Captured values are copied into the
    /// lambdas, so the UI shows the values from this tick.
    /// </summary>
    public void timerUpdate_Tick(object sender, System.EventArgs e)
    {
        if (IsCopyProcessing)
            return;

        // Streams[0] is the handle the tick works on; 0 means there is no stream, and the tick
        // stops here.
        int chan = soundPlayer.Streams[0];
        if (chan == 0) return;

        // pos and len are fields, so their values are kept between ticks.
        pos = bassmix.BASS_Mixer_ChannelGetPosition(chan, bass.BASS_POS_BYTE);
        // While an HTTP source is still downloading, len comes from the selected sound's estimated
        // size, which depends on TabState, instead of the channel's reported length.
        if (this.IsHttp && this.isDownloading)
        {
            len = GetSelectedFileLengthInBytes();
        }
        else
        {
            len = bass.BASS_ChannelGetLength(chan, bass.BASS_POS_BYTE);
        }

        // At the end of the stream, with IsDirection false and no manual seek in progress,
        // playback is rewound and pos is zeroed, so the times below are computed from 0.
        if (pos == len && !InfoStripViewModel.Instance.IsDirection)
        {
            if ( !soundPlayer._ManualSeekActive )
            {
                soundPlayer.SetPosition(0);
                pos = 0;
            }
        }

        // Both byte values are converted on the same channel. For example, a len of 10 s and a pos
        // of 4 s give a remainingtime of 6 s.
        double endtime = bass.BASS_ChannelBytes2Seconds(chan, len);
        double elapsedtime = bass.BASS_ChannelBytes2Seconds(chan, pos);
        double remainingtime = endtime - elapsedtime;

        // A new DrawPlayHead is queued only when m_runningDrawPlayHead shows the previous one is
        // not running.
        if (!WaveformViewModel.Instance.m_runningDrawPlayHead )
        {
            Scheduler.Schedule(RxApp.MainThreadScheduler, () => { DrawPlayHead(); });
        }

        // Is Playing
        if (Bass.BASS_ChannelIsActive(soundPlayer.Streams[0]) == BASSActive.BASS_ACTIVE_PLAYING)
        {
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                if (!InfoStripViewModel.Instance.IsRecord && !this.bPitchBallEngaged)
                {
                    try
                    {
                        // Smart-loop mode leaves TimeDisplay unchanged here.
                        if (!InfoStripViewModel.Instance.IsSmartLoop && IsRangeSecondsValue(elapsedtime))
                        {
                            // Time Code
                            InfoStripViewModel.Instance.TimeDisplay =
                                string.Format("{0:0:#0.00}", Un4seen.Bass.Utils.FixTimespan(elapsedtime, "HHMMSSFF"));
                        }

                        // With a nonzero dTimeCode and IsTC on, the display shows the offset plus
                        // the elapsed time. For example, 3600 + 12.5 formats 3612.5 s, overwriting
                        // the plain value set just above.
                        if (this.dTimeCode != 0 && InfoStripViewModel.Instance.IsTC && IsRangeSecondsValue(dTimeCode + elapsedtime))
                        {
                            InfoStripViewModel.Instance.TimeDisplay =
                                string.Format("{0:0:#0.00}", Un4seen.Bass.Utils.FixTimespan(dTimeCode + elapsedtime, "HHMMSSFF"));
                        }

                        // Time Remaining
                        if (IsRangeSecondsValue(remainingtime))
                        {
                            InfoStripViewModel.Instance.TimeRemaining =
                                            $"{Un4seen.Bass.Utils.FixTimespan(remainingtime, "MMSSF"):#0.00}";
                        }
                    }
                    catch
                    {
                    }
                }
                else if (InfoStripViewModel.Instance.IsRecord)
                {
                    // While recording, elapsed time comes from the wall clock since
                    // recordStartTime rather than from the stream position.
                    elapsedtime = (DateTime.Now - this.recordStartTime).TotalSeconds;
                    // Time Code
                    if (IsRangeSecondsValue(elapsedtime))
                    {
                        InfoStripViewModel.Instance.TimeDisplay =
                            string.Format("{0:0:#0.00}", Un4seen.Bass.Utils.FixTimespan(elapsedtime, "HHMMSSFF"));
                    }
                }
            });
        }
        // Is Stopped
        if (Bass.BASS_ChannelIsActive(soundPlayer.Streams[0]) == BASSActive.BASS_ACTIVE_STOPPED)
        {
            // Position and length are read again directly so that the end-of-stream check below
            // uses values from the same moment.
            pos =
                bassmix.BASS_Mixer_ChannelGetPosition(soundPlayer.Streams[0],
                    bass.BASS_POS_BYTE);


            long dd = bass.BASS_ChannelGetLength(soundPlayer.Streams[0], bass.BASS_POS_BYTE);
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                InfoStripViewModel.Instance.TimeRemaining = "Stopped";
            });

            // Meters are zeroed on the timer thread here and again inside the main-thread update
            // below.
            soundPlayer.ZeroMeters();


            // This is needed to cause replay while in Global Editing when playhead in a random place from seeking
            // while in play mode.
            if (pos == 0 || pos == dd)
            {
                if (!soundPlayer._ManualSeekActive)
                {
                    // The pause position is reset only when a stream exists and bIsEdited is
                    // false; SetPosition(0) happens only in smart-loop mode.
                    if (soundPlayer.Streams[0] != 0 && !bIsEdited)
                    {
                        if (InfoStripViewModel.Instance.IsSmartLoop)
                        {
                            soundPlayer.SetPosition(0);
                        }

                        soundPlayer._PausePos = 0;
                    }
                }
            }

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // Zero vu first
                soundPlayer.ZeroMeters();

                // During recording, the stopped state shows the elapsed record time in "MMSSFF"
                // form, with no hours field, instead of "Stopped".
                if (!InfoStripViewModel.Instance.IsRecord)
                {
                    InfoStripViewModel.Instance.TimeRemaining = "Stopped";
                }
                else
                {
                    var ts = DateTime.Now - this.recordStartTime;
                    if (IsRangeSecondsValue(ts.TotalSeconds))
                    {
                        InfoStripViewModel.Instance.TimeDisplay =
                            string.Format("{0:#0.00}", Un4seen.Bass.Utils.FixTimespan(ts.TotalSeconds, "MMSSFF"));
                    }
                }
            });
        }
    }

    // IsKeyDown()
    public bool IsKeyDown(Key key)
    {
        return key == Utils.LastKeyDown;
    }

    // ATTEMPTED SPLIT OF UpddateMarkerIn/Out UPDATEMARKERINOUTYELLOW
    // NOT FEASIBLE, GLITCHES WHEN VISIBLE, SO COMBINED THEM...
    public void UpdateMrkInOutYellow()
    {
        if (WaveformViewModel.Instance.mrkInYellowVisible &&
            WaveformViewModel.Instance.mrkOutYellowVisible
            )
        {
            // Get yellow marker time values
            double mrkInSec = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.StartSec);
            double mrkOutSec = Utils.ConvertStringToRangeTime(InfoStripViewModel.Instance.EndSec);

            // With no stream open but an extracted waveform, a play stream is set up for the
            // selected sound so that the seconds-to-bytes conversion below has a channel.
            if (SoundPlayer.Instance.Streams[0] == 0 && WaveformViewModel.Instance.IsExtracted)
            {
                SoundViewModel sound = this.SelectedSound;
                SoundPlayer.Instance.SetupPlayStream(sound.sFullPath);
            }

            long mrkInBytes =
                Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], mrkInSec);

            long mrkOutBytes =
                Bass.BASS_ChannelSeconds2Bytes(SoundPlayer.Instance.Streams[0], mrkOutSec);

            double timelineWidth = (WaveformTimeline.Instance.Width - 1);

            // Get yellow marker x-pixel positions
            double MrkInPos = (mrkInBytes / (MyWaveForm.Instance.TotalSampleCount * 2d)) * timelineWidth;

            double MrkOutPos = (mrkOutBytes / (MyWaveForm.Instance.TotalSampleCount * 2d)) *
                               timelineWidth;

            // Clamp values to be only within the Waveform window
            if (MrkInPos < 0) MrkInPos = 0;
            if (MrkOutPos < 0) MrkOutPos = 0;

            // Move yellow markers
            WaveformViewModel.Instance.mrkInYellowMargin = new Thickness((int)MrkInPos, 0, 0, 0);
            // The out marker's margin is shifted left by mrkOutYellowMarginOffset, while the in
            // marker sits exactly at its pixel.
            WaveformViewModel.Instance.mrkOutYellowMargin = new Thickness((int)MrkOutPos - WaveformViewModel.Instance.mrkOutYellowMarginOffset, 0, 0, 0);

            // Equal positions hide the in marker. Because the guard at the top needs both markers
            // visible, later calls do nothing until the in marker is shown again.
            if (MrkInPos == MrkOutPos)
            {
                WaveformViewModel.Instance.mrkInYellowVisible = false;
            }

            // Get yellow selection range x-pixel position and paint it
            // Offset by the extract panel when the Extract Buttons option is Top
            double adust = 0;
            string extractbutton = _WaveformOption.ExtractButtons;
            if ( extractbutton.Equals("Top"))
            {
                adust = WaveformViewModel.Instance.extractPanelHeight;
            }

            // Selection Highlight
            WaveformViewModel.Instance.selectionHighlightMargin = new Thickness(MrkInPos, 25+ adust, 0, 0);
            WaveformViewModel.Instance.selectionRangeMargin = new Thickness(MrkInPos, 25+ adust, 0, 0);

            WaveformViewModel.Instance.selectionHighlightWidth = MrkOutPos - MrkInPos;
            // Height is the timeline height minus the bar height, the extract-panel height and 4.
            // For example, 300 − 20 − 40 − 4 gives 236, whatever the ExtractButtons setting.
            WaveformViewModel.Instance.selectionHighlightHeight = WaveformTimeline.Instance.Height - WaveformViewModel.Instance.timelineBarHeight - WaveformViewModel.Instance.extractPanelHeight - 4;
         

            // Selection Range
            WaveformViewModel.Instance.selectionRangeWidth = MrkOutPos - MrkInPos;
            WaveformViewModel.Instance.selectionRangeHeight = WaveformTimeline.Instance.Height - WaveformViewModel.Instance.timelineBarHeight - WaveformViewModel.Instance.extractPanelHeight - 4;

            // The same geometry is drawn twice: a faint yellow highlight at opacity 0.05 and the
            // range layer at 0.2.
            WaveformViewModel.Instance.selectionHighlightBackground = new SolidColorBrush(Color.FromRgb(246, 246, 46));  // Yellow
            WaveformViewModel.Instance.selectionHighlightOpacity = 0.05;

            WaveformViewModel.Instance.selectionHighlightVisible = true;
            WaveformViewModel.Instance.selectionRangeVisible = true;

            WaveformViewModel.Instance.selectionRangeOpacity = 0.2;
        }
    }

}

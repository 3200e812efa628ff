using Avalonia;
using Avalonia.Threading;
using elvezo.Controls;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Models.Tools;
using elvezo.Services;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using FluentAvalonia.UI.Media;
using Newtonsoft.Json;
using ReactiveUI;
using SharpHook.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using Color = Avalonia.Media.Color;

namespace elvezo.WPFSoundVisualizationLib
{
    /// <summary>
    /// Singleton reached through Instance; the constructor wires both BackgroundWorkers and reads
    /// the waveform options once, so option objects swapped later are not seen here.
    /// </summary>
    public class WaveformEngine : IWaveformPlayer, ISoundPlayer, INotifyPropertyChanged
    {
        /// <summary>
        /// Created lazily by Instance on first access.
        /// </summary>
        private static WaveformEngine instance;
        /// <summary>
        /// Freed and zeroed by ClearWaveformData and OpenThirdPartyJsonFile; FileStreamHandle and
        /// ActiveStreamHandle both read and write this same field.
        /// </summary>
        private int activeStreamHandle;                     // contains the handle of the loaded sound file

        /// <summary>
        /// Outcome of the last cache build: BuildWaveform and BuildSplitWaveform set Completed,
        /// Cancelled or Other, and ClearWaveformData and OpenThirdPartyJsonFile reset it to Unset.
        /// The setter raises no change event, so callers have to read it again to see a new result.
        /// </summary>
        public MainWindowViewModel.BuildResult IsBuiltResult
        {
            get { return _IsBuiltResult; }
            set { _IsBuiltResult = value; }
        }
        private MainWindowViewModel.BuildResult _IsBuiltResult = MainWindowViewModel.BuildResult.Unset;

        /// <summary>
        /// Set by OpenFile to the requested path, before the macOS %20 rewrite, and by the
        /// third-party loader; WaveformData's setter notifies MiniWaveformControl only while this
        /// is non-empty.
        /// </summary>
        private string sFilePath;                         // the current loaded soundfile path
        /// <summary>
        /// Length in seconds, taken from the decoded stream's byte length or from MyWaveForm for
        /// cached data.
        /// </summary>
        private double channelLength;
        private double currentChannelPosition;
        readonly DispatcherTimer positionTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle);            // is used to update the 'current position' on runtime
        /// <summary>
        /// Published peak data, one short array per channel with two slots per point: the
        /// generators put the upper peak in the even slot and the lower peak in the odd slot, so
        /// point p of channel c sits at [c][2p] and [c][2p+1].
        /// </summary>
        short[][] waveformData;
        /// <summary>
        /// Denser peak data from the temp pass (pointCount * pointMultiply points by default), in
        /// the same two-slot layout, published for zoomed views.
        /// </summary>
        short[][] waveformDataTemp;

        double timecode;
        /// <summary>
        /// Backing flag for CancelBuildAsync; the build methods themselves test the worker's
        /// CancellationPending, not this flag.
        /// </summary>
        private bool cancelBuildAsync=false;

        /// <summary>
        /// Runs waveformGenerateWorker_DoWork for display waveforms; one run at a time, with a
        /// newer request parked in pendingWaveformPath until RunWorkerCompleted.
        /// </summary>
        readonly BackgroundWorker waveformGenerateWorker = new BackgroundWorker();
        /// <summary>
        /// Runs waveformBuildWorker_DoWork, which writes .wf cache files; it does not publish
        /// WaveformData.
        /// </summary>
        readonly BackgroundWorker waveformBuildWorker = new BackgroundWorker();
        /// <summary>
        /// Per-channel vertical scales; the generators give every channel one shared value, or
        /// 65535 when auto gain is off.
        /// </summary>
        double[] scales;
        string filename;
        int sampleFrequency = 44100;
        long frameStart=0;
        long frameEnd = 0;
        double startSec = 0;
        double endSec = 0;

        /// <summary>
        /// Decode handle used by GenerateWaveForm1; GenerateWaveForm keeps its handle in a local,
        /// and ClearWaveformData frees whatever is left here.
        /// </summary>
        int stream;
        /// <summary>
        /// Decode handle of BuildWaveform, also freed by CancelBuildAsync and ClearWaveformData.
        /// </summary>
        int bStream;
        long streamLength;
        /// <summary>
        /// Per-part decode handles filled by GenerateSplitWaveForm_New; BuildSplitWaveform declares
        /// local arrays with the same name and does not use these.
        /// </summary>
        int[] splitStreams;
        /// <summary>
        /// Per-part one-channel mixer handles that resample each split part, paired index for index
        /// with splitStreams.
        /// </summary>
        int[] resampleSplitStreams;

        /// <summary>
        /// Backing value for Resolution; the cache and local-cloud paths copy MyWaveForm's
        /// FrameResolution into it directly, which skips the regeneration the property setter would
        /// trigger.
        /// </summary>
        double resolution = 1;
        /// <summary>
        /// Vertical zoom factor; the generators reset it to 1 whenever auto gain is on.
        /// </summary>
        double heightscale = 1;
        /// <summary>
        /// Copy of heightscale taken each time a generator publishes a main waveform.
        /// </summary>
        public double heightscaleOld = 1;
        /// <summary>
        /// Four waveform colors in the order upper envelope, lower envelope, center, margin, the
        /// same order SetColor builds.
        /// </summary>
        Color[] color = new Color[4];
        /// <summary>
        /// Count of 16-bit values in the decoded stream (byte length / 2), so for stereo it is
        /// twice the frame count; the generators set frameEnd to this value for the full view.
        /// </summary>
        long totalSampleCount;

        bool inChannelSet = false;
        bool inChannelTimerUpdate;
        int repeatSyncId;                              // contains the syncId of the mixtime event

        string pendingWaveformPath;              // remembers file path if worker is cancelling
        private bool threadFlag=false;
        /// <summary>
        /// Temp flag of the last run GenerateWaveformData actually started; RunWorkerCompleted
        /// reuses it when it starts a queued path.
        /// </summary>
        private bool isTemp = false;
        /// <summary>
        /// When false, every generator overwrites the channel scales with 65535, the full 16-bit
        /// range, so the view shows absolute level instead of stretching to the file's loudest
        /// peak.
        /// </summary>
        bool bAutoGainWaveform = true;

        private TimeSpan repeatStart;
        private TimeSpan repeatStop;
        private bool inRepeatSet = false;

        /// <summary>
        /// Set by OpenFile; when true DoWork takes the caching generators, which publish the data
        /// already loaded into MyWaveForm.Instance instead of decoding the file.
        /// </summary>
        public bool bCacheDrawing = false;
        bool bDynamicDrawing = false;
        /// <summary>
        /// Marker list rebuilt by the generators, one dictionary per marker with seven string keys:
        /// Text, SampleCount, SampleOffset, SamplePosition, LoopLength, LoopType and PlayCount.
        /// </summary>
        List<Dictionary<string, string>> bradavanCues;

        private int _channels;

        private bool isCached=false;

        int tempStart;
        int tempEnd;

        /// <summary>
        /// One-shot gate for HeightScale: the setter raises HeightScale only while this is true and
        /// clears it on every set.
        /// </summary>
        public bool bRedraw = false;
        public event PropertyChangedEventHandler? PropertyChanged;
        const int repeatThreshold = 200;     // ms - if markers are that close -> ignore repeat stop
        /// <summary>
        /// False while a generator runs; a temp pass sets it true at its finish label, so callers
        /// can poll it to learn when the zoom data is ready.
        /// </summary>
        public bool bFinishedCompWaveformTemp=false;
        WaveformOption waveformOption;
        /// <summary>
        /// Points across the full-length main waveform; GenerateWaveformData and RunWorkerCompleted
        /// start no run while it is zero.
        /// </summary>
        public int pointCount = 1400;
        /// <summary>
        /// The temp pass renders pointCount * pointMultiply points at resPerPoint / pointMultiply
        /// frames each; with 1400, 5 and 300 that is 7000 points of 60 frames, the same 420000
        /// frames as the main pass.
        /// </summary>
        public int pointMultiply = 5;
        /// <summary>
        /// Target frames per point; the decoders shrink it when a file has fewer frames than
        /// pointCount * resPerPoint.
        /// </summary>
        public int resPerPoint = 300;           // bass_stream_prescan resolution is 300 by default.
        /// <summary>
        /// Raises PropertyChanged on whatever thread sets the property; the generators post their
        /// sets to the UI thread, but a few sets made on the worker thread notify from there.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Private Constructor because this class shall be used as a singleton
        /// </summary>
        private WaveformEngine()
        {
            waveformGenerateWorker.DoWork += waveformGenerateWorker_DoWork;
            waveformGenerateWorker.RunWorkerCompleted += waveformGenerateWorker_RunWorkerCompleted;
            waveformGenerateWorker.WorkerSupportsCancellation = true;

            waveformOption = elvezoOptions.Instance.WaveformOption;

            waveformBuildWorker.DoWork += waveformBuildWorker_DoWork;
            waveformBuildWorker.RunWorkerCompleted += waveformBuildWorker_RunWorkerCompleted;
            waveformBuildWorker.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// gets or sets the begin of the repeat-region.
        /// </summary>
        public TimeSpan SelectionBegin
        {
            get { return this.repeatStart; }
            set
            {
                // inRepeatSet keeps a PropertyChanged handler that writes the property back from
                // re-entering this setter while the event is raised.
                if (!this.inRepeatSet)
                {
                    this.inRepeatSet = true;

                    TimeSpan old = this.repeatStart;
                    this.repeatStart = value;

                    // Raised only when the value actually changes.
                    if (old != this.repeatStart)
                    {
                        NotifyPropertyChanged("SelectionBegin");
                    }

                    this.inRepeatSet = false;
                }
            }
        }

        /// <summary>
        /// gets or sets the end of the repeat-region
        /// </summary>
        public TimeSpan SelectionEnd
        {
            get { return this.repeatStop; }
            set
            {
                if (!this.inChannelSet)
                {
                    inRepeatSet = true;

                    TimeSpan old = repeatStop;
                    repeatStop = value;

                    // Raised only when the value actually changes.
                    if (old != repeatStop)
                    {
                        NotifyPropertyChanged("SelectionEnd");
                    }

                    inRepeatSet = false;
                }
            }
        }

        /// <summary>
        /// Return Number of Channels of the sound file
        /// </summary>
        public int channels
        {
            get { return _channels; }
            protected set
            {
                // The event name is "Channels" with a capital C, while the property is lower-case,
                // so bindings listen for that spelling.
                int old = channels;
                _channels = value;
                if (old != channels)
                    NotifyPropertyChanged("Channels");
            }
        }

        /// <summary>
        /// Gets the Length of the Sound File in seconds
        /// </summary>
        public double ChannelLength
        {
            get { return channelLength; }
            protected set
            {
                double old = channelLength;
                channelLength = value;
                if (old != channelLength)
                    NotifyPropertyChanged("ChannelLength");
            }
        }
        /// <summary>
        /// Gets the Position in seconds
        /// </summary>
        public double ChannelPosition
        {
            get { return currentChannelPosition; }
            set
            {
                if (!this.inChannelSet)
                {
                }
            }
        }

        /// <summary>
        /// A changed value regenerates at once from MyWaveForm's file on the caller's thread.
        /// GenerateWaveForm is not waited for here, so this returns at its first await.
        /// </summary>
        public double Resolution
        {
            get { return resolution; }
            set
            {
                double old = resolution;
                resolution = value;
                if (old != resolution)
                {
                    // The args carry the generate worker as their argument; GenerateWaveForm uses
                    // e only to report cancellation, and the worker's CancellationPending still
                    // applies to this direct call.
                    DoWorkEventArgs dwe = new DoWorkEventArgs(this.waveformGenerateWorker);

                    GenerateWaveForm(MyWaveForm.Instance.FileName, dwe);
                }
            }
        }
        public double[] Scales
        {
            get { return scales; }
            // Stores the reference without raising a change event; listeners pick up new scales
            // when a later property set, such as WaveformData, notifies.
            set
            {
                double[] old = scales;
                scales = value;
            }
        }
        public double HeightScale
        {
            get { return heightscale; }
            set
            {
                double old = heightscale;
                heightscale = value;
                // Notifies only when bRedraw was set before this call, and the flag is cleared
                // either way, so only the first set after a redraw request is announced.
                if (bRedraw)
                    NotifyPropertyChanged("HeightScale");
                bRedraw = false;
            }
        }

        public bool CancelBuildAsync
        {
            // Setting true asks the build worker to stop; for either value the setter then holds
            // the caller until the worker is no longer busy and frees the build's decode handle.
            set
            {
                cancelBuildAsync = value;
                if (value)
                {
                    waveformBuildWorker.CancelAsync();
                }
                // Each pass only queues a delegate that does nothing on the UI dispatcher, so the
                // loop keeps spinning until IsBusy turns false.
                while (waveformBuildWorker.IsBusy)
                {
                    _ = Dispatcher.UIThread.InvokeAsync(() => new ThreadStart(() => { }));
                }
                if (bStream != 0)
                {
                    Bass.BASS_StreamFree(bStream);
                }
            }
            get => cancelBuildAsync;
        }

        public string FileName
        {
            get { return filename; }
            set
            {
                string old = filename;
                filename = value;
            }
        }

        public long TotalSampleCount
        {
            get { return totalSampleCount; }
            set
            {
                double old = totalSampleCount;
                totalSampleCount = value;
                if (old != totalSampleCount)
                    NotifyPropertyChanged("TotalSampleCount");
            }
        }

        
        public Color[] Color
        {
            get { return color; }
            set
            {
                Color[] old = color;
                color = value;
                // Compares references, so assigning a new array always notifies even with equal
                // colors, while changing entries of the same array notifies nothing.
                if (old != color)
                {
                    NotifyPropertyChanged("Color");
                }
            }
        }
        public List<Dictionary<string, string>> BradavanCues
        {
            get { return bradavanCues; }
            set
            {
                List<Dictionary<string, string>> old = bradavanCues;
                bradavanCues = value;
                if (old != bradavanCues)
                    NotifyPropertyChanged("BradavanCues");
            }
        }
        public double TimeCode
        {
            get { return timecode; }
            set
            {
                double old = timecode;
                timecode = value;
                if (old != timecode)
                    NotifyPropertyChanged("TimeCode");
            }
        }
        public short[][] WaveformData
        {
            get { return waveformData; }
            set
            {
                short[][] old = waveformData;
                waveformData = value;
                // Reference comparison: publishing a fresh clone always notifies, re-assigning the
                // same array does not.
                if (old != waveformData)
                {
                    NotifyPropertyChanged("WaveformData");

                    // Notify MiniWaveformControl of freshly generated waveform data
                    if (waveformData != null && waveformData.Length > 0 && !string.IsNullOrEmpty(sFilePath))
                    {
                        // Sends sFilePath with the current channels and channelLength, so those
                        // are assigned before this property in every publishing block.
                        MiniWaveformControl.NotifyWaveformGenerated(
                            sFilePath, waveformData, channels, channelLength);
                    }
                }
            }
        }
        /// <summary>
        /// Resets the engine between files: drops both peak arrays, zeroes the timing fields
        /// directly so no change events fire, frees every BASS handle the engine holds and resets
        /// the build result. Each free sits in its own try/catch so an exception from one does not
        /// stop the rest.
        /// </summary>
        public void ClearWaveformData()
        {
            // Free managed references IMMEDIATELY (not waiting for GC finalizer)
            // Then GC.Collect() to actually reclaim the memory

            if (waveformData != null)
            {
                // Clear inner arrays first (can be large)
                for (int i = 0; i < waveformData.Length; i++)
                {
                    waveformData[i] = null!;
                }
                waveformData = null!;
            }

            if (waveformDataTemp != null)
            {
                for (int i = 0; i < waveformDataTemp.Length; i++)
                {
                    waveformDataTemp[i] = null!;
                }
                waveformDataTemp = null!;
            }

            // Clear all position/timing state
            timecode = 0;
            channelLength = 0;
            totalSampleCount = 0;
            frameStart = 0;
            frameEnd = 0;
            startSec = 0;
            endSec = 0;

            // Free Bass API stream handles
            if (activeStreamHandle != 0)
            {
                try { Bass.BASS_StreamFree(activeStreamHandle); }
                catch (Exception) { } // Stream may already be freed - safe to ignore
                activeStreamHandle = 0;
            }

            if (stream != 0)
            {
                try { Bass.BASS_StreamFree(stream); }
                catch (Exception) { }
                stream = 0;
            }

            if (bStream != 0)
            {
                try { Bass.BASS_StreamFree(bStream); }
                catch (Exception) { }
                bStream = 0;
            }

            // Free split/resample stream arrays
            if (splitStreams != null)
            {
                // Each non-zero part handle is freed, then the array is dropped so the next split
                // run allocates a fresh one.
                for (int i = 0; i < splitStreams.Length; i++)
                {
                    if (splitStreams[i] != 0)
                    {
                        try { Bass.BASS_StreamFree(splitStreams[i]); }
                        catch (Exception) { }
                    }
                }
                splitStreams = null!;
            }

            if (resampleSplitStreams != null)
            {
                for (int i = 0; i < resampleSplitStreams.Length; i++)
                {
                    if (resampleSplitStreams[i] != 0)
                    {
                        try { Bass.BASS_StreamFree(resampleSplitStreams[i]); }
                        catch (Exception) { }
                    }
                }
                resampleSplitStreams = null!;
            }

            _IsBuiltResult = MainWindowViewModel.BuildResult.Unset;

            // FORCE GC NOW - don't rely on finalizers
            GC.Collect(2, GCCollectionMode.Forced);
            // Blocks until pending finalizers have run, so this call can pause the calling thread
            // for as long as that takes.
            GC.WaitForPendingFinalizers();
        }

        public short[][] WaveformDataTemp
        {
            get { return waveformDataTemp; }
            set
            {
                short[][] old = waveformDataTemp;
                waveformDataTemp = value;
                if (old != waveformDataTemp)
                {
                    NotifyPropertyChanged("WaveformDataTemp");
                }
            }
        }
        /// <summary>
        /// Start of the displayed range in 16-bit sample values, the unit of TotalSampleCount;
        /// generators set 0 for the full view and SetWaveformData passes the caller's range.
        /// </summary>
        public long FrameStart
        {
            get { return frameStart; }
            set
            {
                frameStart = value;
            }
        }

        public long FrameEnd
        {
            get { return frameEnd; }
            set
            {
                frameEnd = value;
            }
        }


        /// <summary>
        /// Start of the displayed range in seconds, the counterpart of FrameStart.
        /// </summary>
        public double StartSec {
            get { return startSec; }
            set
            {
                startSec = value;
            }
        }
        public double EndSec {
            get { return endSec; }
            set
            {
                endSec = value;
            }
        }

    /// <summary>
    /// Implements a as singleton <see cref="WaveformEngine"/> instance
    /// </summary>
    public static WaveformEngine Instance
        {
            // Builds the engine on the first access; the null check takes no lock.
            get
            {
                if (instance == null)
                    instance = new WaveformEngine();
                return instance;
            }
        }

        /// <summary>
        /// FrameResolution is stored on MyWaveForm first because the Resolution setter immediately
        /// regenerates from MyWaveForm.Instance.FileName when the value changes.
        /// </summary>
        public void SetResolution(double value)
        {
            MyWaveForm.Instance.FrameResolution = value;
           Resolution = value;
        }

        /// <summary>
        /// Re-publishes peak data for a range after reshaping it for the extract or merge modes of
        /// WaveformViewModel. wave is per-channel two-slot data, start and end are in sample values
        /// and stime and etime in seconds. The extract branch also edits the shared stack lists,
        /// button highlights and channel muting.
        /// </summary>
        public void SetWaveformData(short[][] wave, long start, long end, double stime, double etime, bool bTaglist=false)
        {
            // A null wave is ignored and nothing is published.
            if (wave == null)
                return;

            // if extract displayed, only show those are extract
            try
            {
                // iExtractedChan is 1-based; zero or less means no channel is chosen, and then
                // only merge mode can reshape the data.
                if (WaveformViewModel.Instance.IsExtracted && WaveformViewModel.Instance.iExtractedChan > 0)
                {
                    // A wave with fewer channels than the chosen number skips the reshaping and is
                    // drawn unchanged.
                    if (wave.Length >= WaveformViewModel.Instance.iExtractedChan)
                    {
                        var chan = wave[(WaveformViewModel.Instance.iExtractedChan - 1)];

                        short[][] narr;
                        // Stack mode keeps several extracted channels at once: extractedWave holds
                        // their data at indexes 0 to stackExtractWaveCnt - 1 and extractedChans
                        // their 1-based channel numbers in the same order.
                        if (WaveformViewModel.Instance.IsStackExtract)            // shift + right click
                        {
                            // Outside an extract zoom a choice toggles the channel: one already in
                            // the stack is removed, a new one is appended.
                            if (!MainWindowViewModel.Instance.IsZoomedExtract)
                            {
                                // The chosen channel is written into the next free slot before the
                                // toggle check; for a removal the rebuild below overwrites the
                                // slots again.
                                WaveformViewModel.Instance.extractedWave[WaveformViewModel.Instance.stackExtractWaveCnt] = chan;

                                bool isIncluded = false;
                                if (WaveformViewModel.Instance.stackExtractWaveCnt > 0)
                                {
                                    // Searches the existing stack for the chosen channel number.
                                    for(int i=0;i< WaveformViewModel.Instance.stackExtractWaveCnt; i++)
                                    {
                                        if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == WaveformViewModel.Instance.iExtractedChan)
                                        {
                                            isIncluded = true;
                                            // The count drops first so the rebuild loop below
                                            // covers only the channels that remain.
                                            WaveformViewModel.Instance.stackExtractWaveCnt--;

                                            // Clears the highlight on the removed channel's
                                            // button.
                                            foreach (var btn in WaveformViewModel.Instance.extractChanBtns)
                                            {
                                                if (btn.nChannelNum == WaveformViewModel.Instance.extractedChans[i].nChannelNum)
                                                {
                                                    btn.IsExtracted = false;
                                                    break;
                                                }
                                            }

                                            // Calls the matching mute for channel numbers 1 to 16;
                                            // any other number gets no mute call.
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 1)
                                                QAPViewModel.Instance.MuteChan1();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 2)
                                                QAPViewModel.Instance.MuteChan2();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 3)
                                                QAPViewModel.Instance.MuteChan3();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 4)
                                                QAPViewModel.Instance.MuteChan4();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 5)
                                                QAPViewModel.Instance.MuteChan5();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 6)
                                                QAPViewModel.Instance.MuteChan6();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 7)
                                                QAPViewModel.Instance.MuteChan7();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 8)
                                                QAPViewModel.Instance.MuteChan8();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 9)
                                                QAPViewModel.Instance.MuteChan9();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 10)
                                                QAPViewModel.Instance.MuteChan10();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 11)
                                                QAPViewModel.Instance.MuteChan11();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 12)
                                                QAPViewModel.Instance.MuteChan12();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 13)
                                                QAPViewModel.Instance.MuteChan13();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 14)
                                                QAPViewModel.Instance.MuteChan14();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 15)
                                                QAPViewModel.Instance.MuteChan15();
                                            if (WaveformViewModel.Instance.extractedChans[i].nChannelNum == 16)
                                                QAPViewModel.Instance.MuteChan16();

                                            // Removing entry i keeps extractedChans aligned with
                                            // the lowered count.
                                            WaveformViewModel.Instance.extractedChans.RemoveAt(i);

                                            // Removing the last stacked channel leaves extract
                                            // mode: the full file is restored, the zoom markers
                                            // are reset to -1, and this call publishes nothing.
                                            if (WaveformViewModel.Instance.stackExtractWaveCnt == 0)
                                            {
                                                MainWindowViewModel.Instance.RestoreExtractedFile();
                                                WaveformViewModel.Instance._isRegionPresent = false;
                                                WaveformViewModel.Instance._zoomStart = -1;
                                                WaveformViewModel.Instance._zoomEnd = -1;
                                                WaveformViewModel.Instance._zoomStartBytes = -1;
                                                WaveformViewModel.Instance._zoomEndBytes = -1;
                                                return;
                                            }

                                            // Refills the stack from the new wave in the remaining
                                            // order; a stack of channels 1, 3 and 4 minus channel
                                            // 3 leaves slots holding channels 1 and 4.
                                            for(int j = 0; j < WaveformViewModel.Instance.stackExtractWaveCnt; j++)
                                            {
                                                WaveformViewModel.Instance.extractedWave[j] = wave[WaveformViewModel.Instance.extractedChans[j].nChannelNum -1];
                                            }
                                            break;
                                        }
                                    }
                                }

                                // straight waveform data alteration
                                if (isIncluded)
                                    narr = new short[WaveformViewModel.Instance.stackExtractWaveCnt][];
                                else
                                    narr = new short[WaveformViewModel.Instance.stackExtractWaveCnt + 1][];

                                // narr has one entry per slot, plus one for a newly added channel:
                                // a stack of 2 gains a third entry at index 2, a removal from 3
                                // leaves 2.
                                for (int i = 0; i < WaveformViewModel.Instance.stackExtractWaveCnt; i++)
                                {

                                    narr[i] = WaveformViewModel.Instance.extractedWave[i];
                                }
                                // A new channel is appended to narr, its button is highlighted
                                // (buttons are indexed by channel number - 1), the count grows and
                                // its number is recorded.
                                if (!isIncluded)
                                {
                                    narr[WaveformViewModel.Instance.stackExtractWaveCnt] = chan;
                                    WaveformViewModel.Instance.extractChanBtns[WaveformViewModel.Instance.iExtractedChan - 1].IsExtracted = true;
                                    WaveformViewModel.Instance.stackExtractWaveCnt++;
                                    ExtractChanModel ecm = new ExtractChanModel(WaveformViewModel.Instance.iExtractedChan);
                                    WaveformViewModel.Instance.extractedChans.Add(ecm);
                                }
                            }
                            else
                            {
                                // During an extract zoom the stack stays as it is and each slot is
                                // refilled from the newly zoomed wave by its recorded channel
                                // number.
                                narr = new short[WaveformViewModel.Instance.stackExtractWaveCnt][];
                                for (int i = 0; i < WaveformViewModel.Instance.stackExtractWaveCnt; i++)
                                {
                                    int nx = WaveformViewModel.Instance.extractedChans[i].nChannelNum - 1;
                                    WaveformViewModel.Instance.extractedWave[i] = wave[nx];

                                    narr[i] = WaveformViewModel.Instance.extractedWave[i];
                                }
                            }
                            
                        }
                        else                        // just shift click - invalidate
                        {
                            // Plain extract shows only the chosen channel, and only its button
                            // stays highlighted.
                            narr = new short[1][];
                            narr[0] = chan;

                            // The channel is also written at slot stackExtractWaveCnt, the slot a
                            // later stack extract would fill next.
                            WaveformViewModel.Instance.extractedWave[WaveformViewModel.Instance.stackExtractWaveCnt] = chan;

                            foreach (var btn in WaveformViewModel.Instance.extractChanBtns)
                            {
                                btn.IsExtracted = false;
                            }
                            WaveformViewModel.Instance.extractChanBtns[WaveformViewModel.Instance.iExtractedChan - 1].IsExtracted = true;

                            // Outside an extract zoom the count is raised before the duplicate
                            // check below.
                            if(!MainWindowViewModel.Instance.IsZoomedExtract)
                                WaveformViewModel.Instance.stackExtractWaveCnt++;

                            ExtractChanModel ecm = new ExtractChanModel(WaveformViewModel.Instance.iExtractedChan);
                            bool isIncluded = false;
                            // The channel number is recorded once; choosing it again leaves
                            // extractedChans unchanged.
                            foreach (ExtractChanModel cm in WaveformViewModel.Instance.extractedChans)
                            {
                                if(cm.nChannelNum == WaveformViewModel.Instance.iExtractedChan)
                                {
                                    isIncluded = true;
                                    break;
                                }
                            }
                            if (!isIncluded)
                            {
                                WaveformViewModel.Instance.extractedChans.Add(ecm);
                            }
                        }
                        // From here on the reshaped channels replace the input.
                        wave = narr;
                    }
                }
                else if (WaveformViewModel.Instance.IsMerged)
                {
                    // Merge mode averages all channels into one: each slot is summed in an int, so
                    // many full-scale shorts cannot overflow, then divided by the channel count
                    // with truncation toward zero. For 1000 and -200 that is 800 / 2 = 400.
                    short[][] narr = new short[1][];
                    narr[0] = new short[wave[0].Length];
                    for (int i = 0; i < wave[0].Length; i++)
                    {
                        int n = 0;
                        for (int j = 0; j < wave.Length; j++)
                        {
                            n += wave[j][i];
                        }
                        narr[0][i] = (short)(n / wave.Length);
                    }
                    wave = narr;
                }
            }
            catch
            {
                // An exception while reshaping is marked and the input wave is published as it
                // came, while changes already made to the stack lists stay.
                Utils.SetMark("Problem Extracting Waveform.", true, false);
            }

            // wave[0].Count() is the number of slots, two per point, in the first channel, passed
            // along with the range and MyWaveForm's channel count.
            WaveformViewModel.Instance.DrawMarkerControls(wave[0].Count(), start, end, MyWaveForm.Instance.ChannelNumber);

            // Uses the main window's time code only while the info strip is in TC mode, otherwise
            // 0.
            TimeCode = InfoStripViewModel.Instance.IsTC ? MainWindowViewModel.Instance.dTimeCode : 0;
            channels = wave.Count();
            // Assigns the field to itself, so no change event fires here.
            ChannelLength = channelLength;
            this.FrameStart = start;
            this.FrameEnd = end;
            this.StartSec = stime;
            this.EndSec = etime;
            // Set last so that channels, the range and the seconds are already in place when the
            // setter notifies MiniWaveformControl.
            WaveformData = wave;
        }

        /// <summary>
        /// Chooses a palette from the selected sound, ignoring extract state. The checks run in
        /// order: a URL path or local-cloud mode gives Cloud, then the recall flag, then split
        /// files give Orange, and anything else gets the user's Normal palette.
        /// </summary>
        public void SetOriginColor()
        {
            MainWindowViewModel rv = MainWindowViewModel.Instance;                // remove unwanted effect on extract - do not use extract color even if extracted
            SoundViewModel sound = rv.SelectedSound;
            if (sound == null)
                return;

            if (sound.sFullPath.StartsWith("http") || rv.isLocalCloud)
                SetColor("Cloud");
            else if (rv.IsWwiseRecall)
                SetColor("Wwise");
            else if (SoundPlayer.Instance._IsSplitFiles)
                SetColor("Orange");
            else
                SetColor("Normal");
        }

        /// <summary>
        /// Writes four colors into MyWaveForm.Instance for the named palette and republishes them
        /// through Color. An unknown name leaves MyWaveForm's colors as they were but still
        /// republishes them.
        /// </summary>
        public void SetColor(string value)
        {
            isCached = false;
            switch (value)
            {
                case "Normal":
                    // Fluent Avalonia
                    FluentAvalonia.UI.Media.Color2 c;
                    // Normal derives all four colors from one base color chosen in the personalize
                    // options; unknown names fall back to the green base.
                    switch (elvezoOptions.Instance.PersonalizeOption.WaveformColorName)
                    {
                        case "Blue":
                            c = FluentAvalonia.UI.Media.Color2.FromUInt(GeneralDataService.WaveformBlueColor);
                            break;
                        case "Green":
                            c = FluentAvalonia.UI.Media.Color2.FromUInt(GeneralDataService.WaveformGreenColor);
                            break;
                        case "Purple":
                            c = FluentAvalonia.UI.Media.Color2.FromUInt(GeneralDataService.WaveformPurpleColor);
                            break;
                        case "Gray":
                            c = FluentAvalonia.UI.Media.Color2.FromUInt(GeneralDataService.WaveformGrayColor);
                            break;
                        case "Custom":
                            c = FluentAvalonia.UI.Media.Color2.FromUInt(elvezoOptions.Instance.PersonalizeOption.WaveformColor);
                            break;
                        default:
                            c = FluentAvalonia.UI.Media.Color2.FromUInt(GeneralDataService.WaveformGreenColor);
                            break;
                    }

                    // The margin is the base at alpha 61 of 255; the lower envelope, center and
                    // upper envelope are the base lightened with factors 0.1, 0.15 and 0.2 at full
                    // opacity.
                    MyWaveForm.Instance.ColorMargin = c.WithAlpha(61);
                    MyWaveForm.Instance.ColorCenter = c.LightenPercent(0.15f).WithAlpha(255);

                    MyWaveForm.Instance.ColorEnvelopPos = c.LightenPercent(0.2f).WithAlpha(255);
                    MyWaveForm.Instance.ColorEnvelopNeg = c.LightenPercent(0.1f).WithAlpha(255);

                    break;
                case "Purple":
                    MyWaveForm.Instance.ColorMargin = Avalonia.Media.Color.FromArgb((byte)70, 160, 140, 200);
                    MyWaveForm.Instance.ColorCenter = Avalonia.Media.Color.FromArgb((byte)200, 220, 200, 240);
                    MyWaveForm.Instance.ColorEnvelopPos = Avalonia.Media.Color.FromArgb(255, 185, 175, 215);
                    MyWaveForm.Instance.ColorEnvelopNeg = Avalonia.Media.Color.FromArgb(255, 185, 175, 215);
                    break;
                case "Yellow":
                    MyWaveForm.Instance.ColorMargin = Avalonia.Media.Color.FromArgb((byte)70, 210, 210, 50);
                    MyWaveForm.Instance.ColorCenter = Avalonia.Media.Color.FromArgb((byte)210, 235, 230, 120);
                    MyWaveForm.Instance.ColorEnvelopPos = Avalonia.Media.Color.FromArgb((byte)185, 215, 230, 200);
                    MyWaveForm.Instance.ColorEnvelopNeg = Avalonia.Media.Color.FromArgb((byte)130, 180, 235, 180);
                    break;
                case "Orange":
                    MyWaveForm.Instance.ColorMargin = Avalonia.Media.Color.FromArgb((byte)160, 239, 180, 140);
                    MyWaveForm.Instance.ColorCenter = Avalonia.Media.Color.FromArgb((byte)160, 248, 220, 145);
                    MyWaveForm.Instance.ColorEnvelopPos = Avalonia.Media.Color.FromArgb((byte)160, 245, 235, 195);
                    MyWaveForm.Instance.ColorEnvelopNeg = Avalonia.Media.Color.FromArgb((byte)160, 239, 180, 140);
                    break;
                case "Cloud":
                    MyWaveForm.Instance.ColorMargin = Avalonia.Media.Color.FromArgb((byte)100, 50, 80, 130);
                    MyWaveForm.Instance.ColorCenter = Avalonia.Media.Color.FromArgb(255, 163, 186, 190);
                    MyWaveForm.Instance.ColorEnvelopPos = Avalonia.Media.Color.FromArgb(255, 134, 156, 175);
                    MyWaveForm.Instance.ColorEnvelopNeg = Avalonia.Media.Color.FromArgb(150, 114, 136, 155);
                    break;
                case "Wwise":
                    MyWaveForm.Instance.ColorMargin = Avalonia.Media.Color.FromArgb((byte)140, 135, 157, 200);
                    MyWaveForm.Instance.ColorCenter = Avalonia.Media.Color.FromArgb(255, 150, 187, 205);
                    MyWaveForm.Instance.ColorEnvelopPos = Avalonia.Media.Color.FromArgb(255, 120, 163, 185);
                    MyWaveForm.Instance.ColorEnvelopNeg = Avalonia.Media.Color.FromArgb(150, 120, 143, 185);
                    break;
                case "Gray":
                    MyWaveForm.Instance.ColorMargin = Avalonia.Media.Color.FromArgb((byte)105, 0, 0, 0);
                    MyWaveForm.Instance.ColorCenter = Avalonia.Media.Color.FromArgb((byte)105, 165, 170, 185);
                    MyWaveForm.Instance.ColorEnvelopPos = Avalonia.Media.Color.FromArgb((byte)105, 160, 165, 180);
                    MyWaveForm.Instance.ColorEnvelopNeg = Avalonia.Media.Color.FromArgb((byte)0, 120, 125, 140);
                    break;
                case "Mauve":
                    MyWaveForm.Instance.ColorMargin = Avalonia.Media.Color.FromArgb(120, 205, 127, 127);
                    MyWaveForm.Instance.ColorCenter = Avalonia.Media.Color.FromArgb(200, 255, 160, 160);
                    MyWaveForm.Instance.ColorEnvelopPos = Avalonia.Media.Color.FromArgb(255, 255, 160, 160);
                    MyWaveForm.Instance.ColorEnvelopNeg = Avalonia.Media.Color.FromArgb(200, 205, 127, 127);
                    break;
                default:
                    break;
            }

            // there are 4 colors in waveform
            Color[] c1 = new Color[4];
            // Index 0 upper envelope, 1 lower envelope, 2 center, 3 margin, the order the
            // generators also copy into color.
            c1[0] = MyWaveForm.Instance.ColorEnvelopPos;
            c1[1] = MyWaveForm.Instance.ColorEnvelopNeg;
            c1[2] = MyWaveForm.Instance.ColorCenter;
            c1[3] = MyWaveForm.Instance.ColorMargin;

            // A new array on every call, so the Color setter always notifies.
            Color = c1;
        }

        /// <summary>
        /// Set waveform colors based on slot color.
        /// Used when switching files in repeat loop.
        /// </summary>
        public void SetColorFromSlot(Color slotColor)
        {
            if (MyWaveForm.Instance == null) return;
            
            var c = slotColor;
            // The margin keeps the slot color at alpha 100.
            var colorMargin = Avalonia.Media.Color.FromArgb(100, c.R, c.G, c.B);
            
            // Brighter center for visibility
            var colorCenter = Avalonia.Media.Color.FromArgb(220, 
                (byte)Math.Min(255, c.R + (255 - c.R) * 0.6),
                (byte)Math.Min(255, c.G + (255 - c.G) * 0.6),
                (byte)Math.Min(255, c.B + (255 - c.B) * 0.6));
            
            // Lighter pos envelope
            var colorPos = Avalonia.Media.Color.FromArgb(255,
                (byte)Math.Min(255, c.R + (255 - c.R) * 0.4),
                (byte)Math.Min(255, c.G + (255 - c.G) * 0.4),
                (byte)Math.Min(255, c.B + (255 - c.B) * 0.4));
            
            // Neg envelope same as base
            var colorNeg = Avalonia.Media.Color.FromArgb(200, c.R, c.G, c.B);
            
            // The center moves 60% of the way to white and the upper envelope 40%; a channel value
            // of 100 gives 100 + 155 * 0.6 = 193 and 100 + 155 * 0.4 = 162. Math.Min keeps each
            // result at 255 or below.
            MyWaveForm.Instance.ColorMargin = colorMargin;
            MyWaveForm.Instance.ColorCenter = colorCenter;
            MyWaveForm.Instance.ColorEnvelopPos = colorPos;
            MyWaveForm.Instance.ColorEnvelopNeg = colorNeg;
            
            // Update the waveform colors
            Color[] c1 = new Color[4];
            c1[0] = MyWaveForm.Instance.ColorEnvelopPos;
            c1[1] = MyWaveForm.Instance.ColorEnvelopNeg;
            c1[2] = MyWaveForm.Instance.ColorCenter;
            c1[3] = MyWaveForm.Instance.ColorMargin;
            
            Color = c1;
        }

        /// <summary>
        /// Goes through the channels property, so a different count raises the Channels event.
        /// </summary>
        public void SetChannels(int value)                        // init Channels Only - BGN
        {
            channels = value;
        }

        #region =============== Preparring the waveform with AUDIOHANDLING on .IFF files ========================
        /// <summary>
        /// Checks the extension, records the drawing options and starts background generation. True
        /// means a run was started or queued, not that drawing finished; an unsupported extension,
        /// a missing local file or any exception returns false.
        /// </summary>
        public bool OpenFile(string path, bool cacheDrawing, bool thrFlag, bool autogain, bool dynDrawing)
        {
            try
            {
                threadFlag = thrFlag;
                bAutoGainWaveform = autogain;
                bDynamicDrawing = dynDrawing;

                string ext = Path.GetExtension(path).ToLower();
                // For URLs with this host prefix the extension is read from the part before the
                // query string, so a path ending in .wav?x=1 yields .wav.
                if (path.ToLower().StartsWith("https://prosoundeffects")) 
                {
                    int index = path.LastIndexOf("?");
                    string ampath = path;
                    if (index > 0)
                        ampath = path.Substring(0, index);

                    ext = Path.GetExtension(ampath).ToLower();
                }
                // Accepts the app's sound extensions plus .wf cache files.
                if (!GeneralDataService.SoundExtensions.Contains(ext)&& ext!=".wf")                              // sound file support itself.
                    return false;
                // Stored before the macOS %20 rewrite, so sFilePath keeps the caller's spelling.
                sFilePath = path;

                bool bCachePath = waveformOption.IsUseWaveformCaching;
                bCacheDrawing = cacheDrawing;

                // URLs are not checked for existence; local paths must exist.
                if (path.StartsWith("http") || File.Exists(path))
                {
                    // Cleared before the worker starts; the generators set it again once data is
                    // ready.
                    MainWindowViewModel.Instance.bIsDrawn = false;

                    if (path.StartsWith("http") && Utils.IsMacOS())      // replace blank with %20 in path
                        path = path.Replace(" ", "%20");
                    // Always a main, non-temp request; a newer call while the worker is busy
                    // replaces the queued path.
                    GenerateWaveformData(path, false);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads waveform data from a third-party JSON file or a .wf file instead of decoding
        /// audio, after clearing earlier data. A non-zero chans overrides the channel count stored
        /// in the file. Returns true once the data is loaded and its publication posted to the UI
        /// thread; failures are logged and return false.
        /// </summary>
        public bool OpenThirdPartyJsonFile(string thirdPartyJsonPath, bool cacheDrawing, bool thrFlag, bool autogain, bool dynDrawing, int chans)
        {
            if (string.IsNullOrEmpty(thirdPartyJsonPath) || !File.Exists(thirdPartyJsonPath))
            {
                return false;
            }

            MainWindowViewModel.Instance.bIsDrawn = false;
            
            try
            {
                // FULL CLEANUP of previous state (not just nulling)
                if (waveformData != null)
                {
                    for (int i = 0; i < waveformData.Length; i++)
                    {
                        waveformData[i] = null!;
                    }
                    waveformData = null!;
                }
                
                if (waveformDataTemp != null)
                {
                    for (int i = 0; i < waveformDataTemp.Length; i++)
                    {
                        waveformDataTemp[i] = null!;
                    }
                    waveformDataTemp = null!;
                }

                // Stays Unset until loading succeeds, then becomes Completed.
                IsBuiltResult = MainWindowViewModel.BuildResult.Unset;
                
                if (activeStreamHandle != 0)
                {
                    try { Bass.BASS_StreamFree(activeStreamHandle); }
                    catch { }
                    activeStreamHandle = 0;
                }
                
                // Force garbage collection
                GC.Collect(0, GCCollectionMode.Optimized);

                // Parse waveform JSON file
                if (!WaveformConverter.Instance.IsValidThirdPartyWaveform(thirdPartyJsonPath))
                {
                    Utils.LogWrite(LogEventType.Error, $"Not a valid third-party waveform file: {thirdPartyJsonPath}");
                    return false;
                }
                
                // Calculate cache path
                FileInfo fileTP = new FileInfo(thirdPartyJsonPath);
                string folderPathTP = fileTP.DirectoryName;
                string filenameTP = Path.GetFileNameWithoutExtension(thirdPartyJsonPath);
                string extTP = fileTP.Extension.ToLower();

                string cachePathTP = string.Empty;

                // Without a file name or folder the cache path stays empty.
                if (!string.IsNullOrEmpty(filenameTP) && !string.IsNullOrEmpty(folderPathTP))
                {
                    // Handle cache location
                    if (elvezoOptions.Instance.WaveformOption.CacheLocation == "WaveformCache_Internal")
                    {
                        // CacheLocation equal to WaveformCache_Internal puts caches under a
                        // subfolder of the user's application-data folder; any other value puts
                        // them beside the source file.
                        cachePathTP = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + $"{Path.DirectorySeparatorChar}ElveZo{Path.DirectorySeparatorChar}";
                        if (!Directory.Exists(cachePathTP))
                        {
                            Directory.CreateDirectory(cachePathTP);
                        }
                        cachePathTP = cachePathTP + $"{Path.DirectorySeparatorChar}WaveFormCache{Path.DirectorySeparatorChar}";
                    }
                    else
                    {
                        cachePathTP = folderPathTP + $"{Path.DirectorySeparatorChar}WaveFormCache{Path.DirectorySeparatorChar}";
                    }

                    // Create cache directory if it doesn't exist
                    if (!Directory.Exists(cachePathTP))
                    {
                        Directory.CreateDirectory(cachePathTP);
                    }

                    cachePathTP = cachePathTP + filenameTP + ".wf";
                }

                // Initialize MyWaveForm
                MyWaveForm.Instance = new MyWaveForm();
                MyWaveForm.Instance.FileName = thirdPartyJsonPath;
                // The cache path is stored in MyWaveForm's static field before loading.
                MyWaveForm.sCachePath = cachePathTP;
                isCached = cacheDrawing;
                bAutoGainWaveform = autogain;
                bDynamicDrawing = dynDrawing;

                // If the loader fails, control falls through to the final return false.
                if (MyWaveForm.Instance.WaveFormLoadFromThirdPartyJson(thirdPartyJsonPath, autogain, chans))
                {
                    // Waveform data loaded successfully
                    MainWindowViewModel.Instance.BIsDrawn = true;

                    threadFlag = thrFlag;

                    // Set up the waveform for playback
                    activeStreamHandle = 0; // No playback stream
                    
                    // The property sets are posted to the UI thread and not awaited, so this
                    // method can return before the view has the data.
                    _ = Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        sFilePath = thirdPartyJsonPath;

                        Scales = MyWaveForm.Instance.Scales;
                        HeightScale = MyWaveForm.Instance.HeightScale;
                        // A chans of 0 means the count stored in the file is used.
                        channels = chans == 0 ? MyWaveForm.Instance.ChannelNumber : chans;
                        ChannelLength = MyWaveForm.Instance.ChannelLength;
                        TotalSampleCount = MyWaveForm.Instance.TotalSampleCount;
                        WaveformData = MyWaveForm.Instance.Wave;
                        WaveformDataTemp = MyWaveForm.Instance.WaveTemp;
                    });

                    // Set after the post; HeightScale's event fires only if this flag is still
                    // true when the posted sets run.
                    bRedraw = true;
                    IsBuiltResult = MainWindowViewModel.BuildResult.Completed;

                    currentChannelPosition = 0; // Always zero when loading new file

                    // Zoom data comes from the local-cloud temp copy when zoom is enabled and that
                    // copy is present.
                    if (!elvezoOptions.Instance.WaveformOption.IsDisableWaveformZoom
                        && Utils.DetermineLocalCloud(MainWindowViewModel.Instance.cloudTempFullPath))
                    {
                        GenerateTempWaveform(MainWindowViewModel.Instance.cloudTempFullPath, null);
                    }
                   
                    // Only inputs not ending in .json are saved again through
                    // WaveFormSaveToJSONFile(null) when cache drawing is requested.
                    if (cacheDrawing && !thirdPartyJsonPath.EndsWith(".json"))           // only waveform cache has no json extension
                    {
                        MyWaveForm.Instance.WaveFormSaveToJSONFile(null);
                        // Notify MiniWaveformControl of new .wf cache so overlays
                        // waiting for it can walk the shortpath chain and reload.
                        string cacheFilePath = MyWaveForm.Instance.FileName;
                        if (!string.IsNullOrEmpty(cacheFilePath))
                        {
                            Dispatcher.UIThread.InvokeAsync(() =>
                                MiniWaveformControl.NotifyForceReload(cacheFilePath));
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"Error opening third-party JSON waveform file: {ex.Message}");
            }
            
            return false;
        }

        #endregion

        #region  =============== Waveform Generation Methods =====================

        /// <summary>
        /// Starts the generate worker for path, or, when it is busy, cancels it and parks path for
        /// RunWorkerCompleted to start. Each call first clears the parked path, so only the newest
        /// request survives a burst of calls.
        /// </summary>
        private void GenerateWaveformData(string path, bool _isTemp)
        {
            pendingWaveformPath = "";
            if (waveformGenerateWorker.IsBusy)               // only one thread at the same time
            {
                pendingWaveformPath = path;
                this.waveformGenerateWorker.CancelAsync();
                return;
            }

            // Recorded only for runs started here; the busy branch above returns before this line.
            isTemp = _isTemp;

            // A zero pointCount starts no run.
            if (!waveformGenerateWorker.IsBusy)
                if(pointCount != 0)
                    this.waveformGenerateWorker.RunWorkerAsync(
                        new WaveformEngine.WaveformGenerationParams(this.pointCount, path, threadFlag, _isTemp)
                        );
        }
        /// <summary>
        /// Starts a parked path once the previous run has ended.
        /// </summary>
        private void waveformGenerateWorker_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            // After a cancel the parked path is started; an empty path makes DoWork return at
            // once.
            if (e.Cancelled)
            {
                if (!waveformGenerateWorker.IsBusy && pointCount != 0)
                {
                    this.waveformGenerateWorker.RunWorkerAsync(
                        new WaveformEngine.WaveformGenerationParams(this.pointCount, pendingWaveformPath, threadFlag, isTemp)
                        );
                    pendingWaveformPath = "";
                }
            }
            else if (pendingWaveformPath != "")
            {
                // A path parked after the running job's last cancellation check arrives here with
                // Cancelled false and is started all the same. The restart uses the isTemp field,
                // which still holds the flag of the run that was cancelled.
                this.waveformGenerateWorker.RunWorkerAsync(
                    new WaveformEngine.WaveformGenerationParams(this.pointCount, pendingWaveformPath, threadFlag, isTemp)
                    );
                pendingWaveformPath = "";
            }
        }

        /// <summary>
        /// Decides whether a saved cache may replace decoding and, as a side effect, loads that
        /// cache into MyWaveForm.Instance. Returns true only when the cache is allowed for this
        /// path, loads, and passes the shape checks below.
        /// </summary>
        public bool checkCacheDrawing(string path, bool bUseCache)
        {
            bool bExist = false;
            
            // Always reset MyWaveForm.Instance to start fresh
            MyWaveForm.Instance = null;
            
            // Get cache path from MainWindowViewModel
            string cachePath = MainWindowViewModel.Instance.sCachePath;
            // No known cache path means false before anything is loaded.
            if (string.IsNullOrEmpty(cachePath)) return bExist;
            
            string ext = Path.GetExtension(path).ToLower();
            Utils.DeepLogWrite("[WF-CACHE] extension=" + ext);

            // Local cloud or Direct .WF file - always load from cache
            if (ext.Equals(".wf"))
            {
                bExist = true;
            }
            // Remote sound file - use cache if exists
            else if (path.StartsWith("http"))
            {
                // For URLs any existing cache file is accepted without a date check.
                if (File.Exists(cachePath))
                {
                    bExist = true;
                }
            }
            // Local sound file - check cache validity vs source modification
            else if (bUseCache && !MainWindowViewModel.Instance.bIsEdited && File.Exists(cachePath))
            {
                // A local cache counts as stale when the audio file was written after it; edited
                // sounds and bUseCache false never use the cache.
                DateTime cacheCheckCache = File.GetLastWriteTime(cachePath);
                if (File.GetLastWriteTime(path) > cacheCheckCache)
                {
                    bExist = false;
                }
                else
                {
                    bExist = true;
                }
            }

            // Try to load from cache
            bool loaded = false;
            // The load runs even when the checks above failed; bExist &= loaded then requires
            // both.
            if (ext.Equals(".wf"))
            {
                loaded = MyWaveForm.Instance.WaveFormLocalCloudJSON(cachePath);
            }
            else
            {
                loaded = MyWaveForm.Instance.WaveFormLoadFromJSONFile(cachePath);
            }
            bExist &= loaded;

            // Validate loaded data
            if (bExist)
            {
                int channelCount = MyWaveForm.Instance.ChannelNumber;
                int compressedPointCount = MyWaveForm.Instance.CompressedPointCount;
                
                // The data must hold one array per stored channel.
                if (channelCount == 0 || MyWaveForm.Instance.Wave.Count() != channelCount)
                {
                    bExist = false;
                }
                else
                {
                    int firstChannelLength = MyWaveForm.Instance.Wave[0].Count();
                    
                    // The first channel needs two slots per compressed point; with
                    // CompressedPointCount 1400, fewer than 2800 values is rejected.
                    if (firstChannelLength < compressedPointCount * 2)
                    {
                        bExist = false;
                    }

                    // Split sets need one channel per split part; other files need every channel
                    // non-empty and as long as the first.
                    if (SoundPlayer.Instance._IsSplitFiles)
                    {
                        if (SoundPlayer.Instance.SplitCount != channelCount)
                            bExist = false;
                    }
                    else
                    {
                        for (int i = 0; i < channelCount; i++)
                        {
                            int channelLength = MyWaveForm.Instance.Wave[i].Count();
                            
                            if (channelLength == 0 || firstChannelLength != channelLength)
                            {
                                bExist = false;
                                break;
                            }
                        }
                    }
                }
            }
            return bExist;
        }

        /// <summary>
        /// Worker entry: rebuilds the extract, save and edit buttons on the UI thread, then runs
        /// the generator that fits the path. Exceptions are logged, not rethrown, so
        /// RunWorkerCompleted sees a normal end.
        /// </summary>
        private void waveformGenerateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Posted and not awaited, so the button rebuild runs on the UI thread while
                // decoding proceeds here.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    WaveformViewModel.Instance.extractChanBtns.Clear();
                    WaveformViewModel.Instance.extractedChans.Clear();
                    WaveformViewModel.Instance.IsStackExtract = false;
                    WaveformViewModel.Instance.stackExtractWaveCnt = 0;
                    WaveformViewModel.Instance.saveBtns.Clear();
                    WaveformViewModel.Instance.editBtns.Clear();

                    SoundViewModel row = MainWindowViewModel.Instance.SelectedSound;
                    if (row == null)
                        return;

                    int nChannels = (int)row.channels.Value;
                    List<string> speakerOrderByOption = Utils.GetSpeakerOrder();

                    if (SoundPlayer.Instance._IsSplitFiles)                            //row.bSplit
                    {
                        nChannels = SoundPlayer.Instance.SplitCount;
                    }

                    // Mono files get no extract buttons; N channels give N numbered buttons plus a
                    // final mono button, N + 1 in all.
                    if (nChannels > 1)
                    {
                        for (int i = 0; i < nChannels; i++)
                        {
                            string strSpeaker = "";
                            // Speaker labels apply only when the configured order has exactly one
                            // name per channel; otherwise buttons carry no label.
                            if (speakerOrderByOption != null && speakerOrderByOption.Count == nChannels)
                            {
                                strSpeaker = speakerOrderByOption[i];
                            }
                            ExtractChanButtonModel btn = new ExtractChanButtonModel(i + 1, strSpeaker);
                            // Only the first button rounds its left corners; the mono button added
                            // after the loop rounds the right ones.
                            if (i == 0)
                            {
                                btn.extractChanBtnRadius = new CornerRadius(6, 0, 0, 6);
                                btn.BorderThickness = new Thickness(0, 0, 1, 0);
                            }
                            else
                            {
                                btn.extractChanBtnRadius = new CornerRadius(0, 0, 0, 0);
                                btn.BorderThickness = new Thickness(0, 0, 1, 0);
                            }
                            WaveformViewModel.Instance.extractChanBtns.Add(btn);
                        }

                        ExtractChanButtonModel mbtn = new ExtractChanButtonModel();
                        WaveformViewModel.Instance.extractChanBtns.Add(mbtn);
                        mbtn.extractChanBtnRadius = new CornerRadius(0, 6, 6, 0);
                        mbtn.BorderThickness = new Thickness(0, 0, 0, 0);
                        // In merge mode the mono button is shown fully opaque with its mono
                        // opacity dimmed to 0.4.
                        if (WaveformViewModel.Instance.IsMerged)
                        {
                            mbtn.Opacity = 1;
                            mbtn.MonoBtnOpacity = 0.4;
                        }
                    }

                    // Save buttons 1 and 2 are always added; cut and paste, numbers 3 and 4, only
                    // for non-split files.
                    SaveButtonModel save = new SaveButtonModel(1);
                    save.saveBtnRadius = new CornerRadius(6, 0, 0, 6);
                    save.BorderThickness = new Thickness(0, 0, 1, 0);
                    SaveButtonModel saveall = new SaveButtonModel(2);
                    saveall.saveBtnRadius = new CornerRadius(0, 6, 6, 0);
                    saveall.BorderThickness = new Thickness(0, 0, 0, 0);

                    WaveformViewModel.Instance.saveBtns.Add(save);
                    WaveformViewModel.Instance.saveBtns.Add(saveall);

                    if(!SoundPlayer.Instance._IsSplitFiles)
                    {
                        SaveButtonModel cut = new SaveButtonModel(3);
                        cut.saveBtnRadius = new CornerRadius(6, 0, 0, 6);
                        cut.BorderThickness = new Thickness(0, 0, 1, 0);
                        SaveButtonModel paste = new SaveButtonModel(4);
                        paste.saveBtnRadius = new CornerRadius(0, 6, 6, 0);
                        paste.BorderThickness = new Thickness(0, 0, 1, 0);

                        WaveformViewModel.Instance.editBtns.Add(cut);
                        WaveformViewModel.Instance.editBtns.Add(paste);
                    }
                    else
                    {
                        // Split sets relabel button 1, and the shortcut text follows the platform.
                        save.strSaveName = "Mash & Replace";
                        save.strSaveToolTip = Utils.IsMacOS() ? "Mash & Replace (CMD+S)" : "Mash & Replace (Ctrl+S)";
                    }
                });

                // Checked before any decoding so a cancelled run ends quickly.
                if (this.waveformGenerateWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                string path= (e.Argument as WaveformGenerationParams).Path;
                // A null or empty path ends the run with no output.
                if (path == null || path=="")
                    return;

                string ext = Path.GetExtension(path).ToLower();
                if (ext.Equals(".wf"))          // from local cloud,
                {
                    // Cache-only .wf files always get the Cloud palette.
                    SetColor("Cloud");
                    this.GenerateWaveformLocalCloud(path, e);
                    return;                     // filename and cache is identical
                }

                var compPath = MainWindowViewModel.Instance.sCachePath;
                if (SoundPlayer.Instance._IsSplitFiles)
                {
                    if (bCacheDrawing)                    // write cache file mode! behaves differently
                        this.GenerateSplitWaveFormForCaching(path, e);
                    else
                        this.GenerateSplitWaveForm_New(path, e);
                    // Prepared with the split-part count rather than a decoded channel count.
                    SoundPlayer.Instance.Init_QAP(SoundPlayer.Instance.SplitCount);                  // resampled 
                }
                else
                {
                    if (bCacheDrawing)
                    {
                        this.GenerateWaveFormForCaching(path, e);
                    }
                    else
                        this.GenerateWaveForm(path, e).Wait();
                    // The worker waits for the decode to end, so Init_QAP gets this file's
                    // channels and a run cancelled by a newer file ends before that file's run.
                    SoundPlayer.Instance.Init_QAP(channels);                  // resampled 
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "waveformGenerateWorker_DoWork: " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs the denser temp pass for a local file; a path that does not exist is ignored. The
        /// task is not awaited, so this returns at the pass's first await or when it ends, and
        /// bFinishedCompWaveformTemp turns true once it reaches its finish label.
        /// </summary>
        public void GenerateTempWaveform(string path, DoWorkEventArgs? e)
        {
            if(File.Exists(path))
                GenerateWaveForm(path, e, true);
        }

        /// <summary>
        /// Runs the split temp pass to its end on the calling thread; part paths come from
        /// SoundPlayer.
        /// </summary>
        public void GenerateSplitTempWaveform(string path, DoWorkEventArgs? e)
        {
            GenerateSplitWaveForm_New(path, e, true);
        }

        /// <summary>
        /// Publishes a waveform already loaded into MyWaveForm.Instance from a .wf file, without
        /// decoding. If reading the instance throws, chans stays 0 and nothing is published beyond
        /// the error mark.
        /// </summary>
        public void GenerateWaveformLocalCloud(string file, DoWorkEventArgs e, bool isTemp = false)
        {
            bFinishedCompWaveformTemp = false;

            List<MarkerClass.MarkerStruct> markers = new List<MarkerClass.MarkerStruct>();
            short[][] waveformCompressedPoints = new short[0][];
            double[] tscales = null;
            int chans = 0;

            try
            {
                filename = MyWaveForm.Instance.FileName;

                waveformCompressedPoints = new short[MyWaveForm.Instance.ChannelNumber][];
                // The array allocated on the line above is replaced by MyWaveForm's own reference.
                waveformCompressedPoints = MyWaveForm.Instance.Wave;
                resolution = MyWaveForm.Instance.FrameResolution;
                markers = MyWaveForm.Instance.ListMarker;
                totalSampleCount = MyWaveForm.Instance.TotalSampleCount;

                color[0] = MyWaveForm.Instance.ColorEnvelopPos;
                color[1] = MyWaveForm.Instance.ColorEnvelopNeg;
                color[2] = MyWaveForm.Instance.ColorCenter;
                color[3] = MyWaveForm.Instance.ColorMargin;
                tscales = MyWaveForm.Instance.Scales;
                channelLength = MyWaveForm.Instance.ChannelLength;
                chans = MyWaveForm.Instance.ChannelNumber;
            }
            catch
            {
                _ = Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Utils.SetMark("Problem Loading WF Cache", true, false);
                });
            }
                // All publishing depends on a non-zero channel count.
                if (chans != 0)
                {
                    if (!bAutoGainWaveform)           // view settings
                    {
                        for (int i = 0; i < chans; i++)
                        {
                            // 65535 spans the full 16-bit range, so no per-file gain is applied.
                            tscales[i] = 65535;
                        }
                    }
                    else
                    {
                        // With auto gain the stored height scale is reset to 1.
                        heightscale = 1;
                        MyWaveForm.Instance.HeightScale = heightscale;
                    }

                    bradavanCues = new List<Dictionary<string, string>>();
                    if (markers != null)
                    {
                        // One dictionary per marker; a cancellation seen inside the loop ends the
                        // run before anything is published.
                        for (int i = 0; i < markers.Count; i++)
                        {
                            Dictionary<string, string> dic = new Dictionary<string, string>();
                            dic.Add("Text", markers[i].Text);
                            dic.Add("SampleCount", markers[i].SampleCount.ToString());
                            dic.Add("SampleOffset", markers[i].SampleOffset.ToString());
                            dic.Add("SamplePosition", markers[i].SamplePosition.ToString());
                            dic.Add("LoopLength", markers[i].LoopLength.ToString());
                            dic.Add("LoopType", markers[i].LoopType.ToString());
                            dic.Add("PlayCount", markers[i].PlayCount.ToString());

                            bradavanCues.Add(dic);
                            if (this.waveformGenerateWorker.CancellationPending)
                            {
                                e.Cancel = true;
                                return;
                            }
                        }
                    }

                    // Array.Clone copies only the outer array; the per-channel arrays stay shared
                    // with MyWaveForm.
                    var finalClonedData = (short[][])waveformCompressedPoints.Clone();

                    // Full-file range: sample values 0 to totalSampleCount and seconds 0 to
                    // channelLength.
                    frameStart = 0;
                    frameEnd = totalSampleCount;
                    startSec = 0;
                    endSec = channelLength;

                    // Marked drawn before the posted UI sets run.
                    MainWindowViewModel.Instance.BIsDrawn = true;
                    heightscaleOld = heightscale;

                    if (waveformGenerateWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // All sets go to the UI thread in one posted batch with WaveformData last, so
                    // its notification sees the other values.
                    _ = Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        TimeCode = InfoStripViewModel.Instance.IsTC ? MainWindowViewModel.Instance.dTimeCode : 0;
                        FileName = filename;
                        Scales = tscales;
                        channels = chans;
                        Color = color;
                        BradavanCues = bradavanCues;
                        TotalSampleCount = totalSampleCount;
                        ChannelLength = channelLength;

                        FrameStart = frameStart;
                        FrameEnd = frameEnd;
                        StartSec = startSec;
                        EndSec = endSec;

                        HeightScale = heightscale;

                        WaveformData = finalClonedData;
                    });
                    // Same zoom rule as the third-party loader: the temp pass runs on the
                    // local-cloud copy when zoom is enabled and the copy is present.
                    if (!waveformOption.IsDisableWaveformZoom
                        && Utils.DetermineLocalCloud(MainWindowViewModel.Instance.cloudTempFullPath))
                    {
                        GenerateTempWaveform(MainWindowViewModel.Instance.cloudTempFullPath, e);
                    }
                }
        }

        /// <summary>
        /// Publishes a cached waveform already held by MyWaveForm.Instance, recomputing one shared
        /// scale, then starts the temp pass from the audio file. The main view decodes nothing
        /// here, and the method returns quietly when no wave is loaded.
        /// </summary>
        public void GenerateWaveFormForCaching(string file, DoWorkEventArgs e, bool isTemp = false)
        {
            bFinishedCompWaveformTemp = false;

            short[][] waveformCompressedPoints = new short[0][];

            MyWaveForm.Instance.FileName = file;
            filename = file;
            channelLength = MyWaveForm.Instance.ChannelLength;

            waveformCompressedPoints = MyWaveForm.Instance.Wave;
            resolution = MyWaveForm.Instance.FrameResolution;
            List<MarkerClass.MarkerStruct> listMarkers = MyWaveForm.Instance.ListMarker;

            // Nothing loaded means nothing to publish.
            if (waveformCompressedPoints == null)
                return;
            // Sets the property as well as the local, so Channels can be raised from the worker
            // thread.
            int chans = channels = waveformCompressedPoints.Count();
            totalSampleCount = MyWaveForm.Instance.TotalSampleCount;

            double[] tscales = new double[chans];
            if (!bAutoGainWaveform)
            {
                tscales = MyWaveForm.Instance.Scales;
            }

            int maxValue = 0;
            for (int i = 0; i < chans; i++)
            {
                if (this.waveformGenerateWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                // Runs GetLevel2 on a channel's peak array read as mono and takes the high 32-bit
                // half's high and low words as the highest and lowest values. nscale is their
                // difference, so +12000 and -11000 give 23000, and the largest span over all
                // channels becomes every channel's scale.
                long power = Un4seen.Bass.Utils.GetLevel2(waveformCompressedPoints[i], 1, 0, waveformCompressedPoints[i].Length);
                int nscale = (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.HighWord(power)) - (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.HighWord(power));
                maxValue = maxValue > nscale? maxValue : nscale;
            }
            for (int i = 0; i < chans; i++)
            {
                tscales[i] = maxValue;
            }
            // The computed scales are stored before the view setting below is applied to the local
            // array.
            MyWaveForm.Instance.Scales = tscales;
            MyWaveForm.Instance.HeightScale = this.heightscale;

            listMarkers = MyWaveForm.Instance.ListMarker;

            // view settings
            if (!bAutoGainWaveform)           
            {
                for (int i = 0; i < chans; i++)
                {
                    tscales[i] = 65535;
                }
            }
            else
            {
                heightscale = 1;
                MyWaveForm.Instance.HeightScale = this.heightscale;
            }

            if (this.waveformGenerateWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            bradavanCues = new List<Dictionary<string, string>>();
            if (listMarkers != null)
            {
                for (int i = 0; i < listMarkers.Count; i++)
                {
                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    dic.Add("Text", listMarkers[i].Text);
                    dic.Add("SampleCount", listMarkers[i].SampleCount.ToString());
                    dic.Add("SampleOffset", listMarkers[i].SampleOffset.ToString());
                    dic.Add("SamplePosition", listMarkers[i].SamplePosition.ToString());
                    dic.Add("LoopLength", listMarkers[i].LoopLength.ToString());
                    dic.Add("LoopType", listMarkers[i].LoopType.ToString());
                    dic.Add("PlayCount", listMarkers[i].PlayCount.ToString());

                    bradavanCues.Add(dic);
                }
            }

            var finalClonedData = (short[][]) waveformCompressedPoints.Clone();

            frameStart = 0;
            frameEnd = totalSampleCount;
            startSec = 0;
            endSec = channelLength;
            int pointNum = 0;
            // Slots in the first channel, two per point: 1400 points give 2800.
            pointNum = waveformCompressedPoints[0].Length;
            // Marker controls and the silence scan are posted without waiting; DrawSilence gets
            // twice the stored sample count, the byte length of 16-bit data.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                WaveformViewModel.Instance.DrawMarkerControls(pointNum, frameStart, frameEnd, chans);
                WaveformViewModel.Instance.DrawSilence(false, totalSampleCount * 2, true);            // for meauring Elapsed Silence
            });

            MainWindowViewModel.Instance.BIsDrawn = true;
            heightscaleOld = heightscale;

            if (waveformGenerateWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            
            // in the case of extraction and etc, if extracted data, just get unextracted data, skip drawing
            if ((MainWindowViewModel.Instance.bExtractFlag || WaveformViewModel.Instance.IsExtracted || WaveformViewModel.Instance.IsMerged) 
                && !MainWindowViewModel.Instance.IsReversed)
            {
                return;
            }

            _ = Dispatcher.UIThread.InvokeAsync(() =>
            {
                TimeCode = InfoStripViewModel.Instance.IsTC ? MainWindowViewModel.Instance.dTimeCode : 0;
                FileName = filename;

                Scales = tscales;
                channels = chans;

                Color = color;
                BradavanCues = bradavanCues;
                TotalSampleCount = totalSampleCount;
                ChannelLength = channelLength;

                FrameStart = frameStart;
                FrameEnd = frameEnd;
                StartSec = startSec;
                EndSec = endSec;

                HeightScale = heightscale;
                WaveformData = finalClonedData;
            });

            // The zoom pass is skipped while a cache build runs or when zoom is disabled.
            if(!MainWindowViewModel.Instance.bIsBuilding && 
                !waveformOption.IsDisableWaveformZoom)                 // para-workes are canceled in many cases
            {
                if(file.StartsWith("http"))
                {
                    // Spins, checking only for cancellation, until the download flag clears.
                    while (MainWindowViewModel.Instance.isDownloading)
                    {
                        if (this.waveformGenerateWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                    // The local copy takes the cache file's name with the remote file's extension:
                    // a cache ending a.wf and a URL ending .mp3 give a path ending a.mp3.
                    if (!string.IsNullOrEmpty(MainWindowViewModel.Instance.sCachePath))
                    {
                        int ix = MainWindowViewModel.Instance.sCachePath.LastIndexOf(".");
                        var path = MainWindowViewModel.Instance.sCachePath.Substring(0, ix);
                        file = path + Path.GetExtension(file);
                    }
                }
                GenerateTempWaveform(file, e);
            }
        }

        /// <summary>
        /// Decodes the file in pointCount chunks read straight from the stream, without a mixer,
        /// and takes each chunk's peaks through GetLevel2. It is async void, so a caller cannot
        /// wait for it, and it keeps its handle in the stream field.
        /// </summary>
        public async void GenerateWaveForm1(string file, DoWorkEventArgs e, bool isTemp = false)
        {
            IntPtr nullPointer = IntPtr.Zero;

            bFinishedCompWaveformTemp = false;

            List<MarkerClass.MarkerStruct> markers = new List<MarkerClass.MarkerStruct>();
            short[][] waveformCompressedPoints = new short[0][];

            if (this.waveformGenerateWorker.CancellationPending)
            {
                e.Cancel = true;
                goto finish;
            }

            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            long streamLength = 0;
            try
            {
                if (!file.StartsWith("http"))
                {
                    // PRESCAN makes BASS scan the whole file for exact length and seeking; with
                    // the NAS option the stream opens without it.
                    if (elvezoOptions.Instance.GeneralOption.IsCloudNAS)
                    {
                        stream = bass.BASS_StreamCreateFile(false, Marshal.StringToHGlobalAnsi(file), 0, 0, bass.BASS_STREAM_DECODE);
                    }
                    else
                    {
                        stream = bass.BASS_StreamCreateFile(false, Marshal.StringToHGlobalAnsi(file), 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                    }

                    while (stream == 0)
                    {
                        if (this.waveformGenerateWorker.CancellationPending == true)
                        {
                            e.Cancel = true;
                            goto finish;
                        }
                        await Task.Delay(100);
                        if (elvezoOptions.Instance.GeneralOption.IsCloudNAS)
                        {
                            stream = bass.BASS_StreamCreateFile(false, Marshal.StringToHGlobalAnsi(file), 0, 0, bass.BASS_STREAM_DECODE);
                        }
                        else
                        {
                            stream = bass.BASS_StreamCreateFile(false, Marshal.StringToHGlobalAnsi(file), 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                        }
                    }
                }
                else
                {
                    // Temp requests for URLs return here at once.
                    if (isTemp)
                        return;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GenerateWaveForm: " + ex.Message);  
                goto finish;
            }

            Bass.BASS_ChannelGetInfo(stream, info);   // get the file's number of channels

            streamLength = Bass.BASS_ChannelGetLength(stream);
            channelLength = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));
            channels = info.chans;

            if (channels == 0)
            {
                goto finish;
            }
            else
            {
                MyWaveForm.Instance.FileName = file;
                MyWaveForm.Instance.ChannelLength = channelLength;
                // Counts 16-bit values across all channels, not frames.
                long sampleCount = streamLength / 2;

                waveformCompressedPoints = new short[channels][];
                if (this.waveformGenerateWorker.CancellationPending)
                {
                    e.Cancel = true;
                    goto finish;
                }

                // amount of frames to create
                int framesToRender = pointCount;
                // The temp pass renders pointMultiply times as many points; only the main pass
                // records CompressedPointCount.
                if (isTemp)
                    framesToRender = pointCount * pointMultiply;
                else
                    MyWaveForm.Instance.CompressedPointCount = framesToRender;

                // Streams longer than 100,000,000 bytes get a 10 ms frame resolution, shorter ones
                // 1 ms.
                if (streamLength > Math.Pow(10, 8))                   // .04, .06 - 2GB or more
                    MyWaveForm.Instance.FrameResolution = 0.01;
                else
                    MyWaveForm.Instance.FrameResolution = 0.001;

                // Bytes for one FrameResolution step; at 44.1 kHz stereo 16-bit and 1 ms that is
                // about 176.
                int bytesPerFrame = (int)Bass.BASS_ChannelSeconds2Bytes(stream, MyWaveForm.Instance.FrameResolution);
                totalSampleCount = sampleCount;
                // Caps the point count for very short files: a 5 s stereo file of 882000 bytes has
                // about 5011 steps, so all 1400 points remain.
                int frameCount = (int)((double)streamLength / (double)bytesPerFrame);
                int pointsToRender = Math.Min(framesToRender, frameCount);
                double[] tscales = new double[channels];

                try
                {
                    // Spreads the values evenly: 441000 values / 2 channels / 1399 gives 158
                    // frames, so each point reads 316 interleaved values.
                    int samplesPerPoint = (int)Math.Round((double)totalSampleCount / (double)channels / (pointsToRender - 1));
                    samplesPerPoint *= channels;

                    for (int i = 0; i < channels; i++)
                    {
                        waveformCompressedPoints[i] = new short[2 * pointsToRender];
                        if (!isTemp)
                            tscales[i] = 65535;
                    }

                    // The token is created once, so URL reads that return nothing retry for at
                    // most about 300 ms across the whole file, not per chunk.
                    CancellationTokenSource readTimeout = new CancellationTokenSource(300);
                    for (int point = 0; point < pointsToRender; point++)
                    {
                        if (point * samplesPerPoint > totalSampleCount)
                            samplesPerPoint = (int)(totalSampleCount - (point - 1) * samplesPerPoint);

                        short[] buffer = new short[samplesPerPoint];
                        int bytesRead = Bass.BASS_ChannelGetData(stream, buffer, 2 * samplesPerPoint);
                        if (bytesRead == 0 && file.StartsWith("http") && !isTemp)
                        {
                            while (!readTimeout.IsCancellationRequested)
                            {
                                bytesRead = Bass.BASS_ChannelGetData(stream, buffer, 2 * samplesPerPoint);
                                if (bytesRead != 0)
                                    break;
                            }
                        }

                        // A short read is topped up until the chunk is full, the worker is
                        // cancelled, or a read returns nothing while BASS reports an error.
                        if (bytesRead < 2 * samplesPerPoint)
                        {
                            int moreRead = 0;
                            short[] moreBuffer = new short[samplesPerPoint];
                            do
                            {
                                if (this.waveformGenerateWorker.CancellationPending)
                                {
                                    e.Cancel = true;
                                    goto finish;
                                }
                                // Asks only for the bytes still missing from this chunk.
                                moreRead = Bass.BASS_ChannelGetData(stream, moreBuffer, 2 * samplesPerPoint - bytesRead);
                                if (moreRead > 0)
                                {
                                    // The extra bytes are copied in behind those already in the
                                    // buffer.
                                    Buffer.BlockCopy(moreBuffer, 0, buffer, bytesRead, moreRead);
                                    bytesRead += moreRead;
                                }
                                else if (Bass.BASS_ErrorGetCode() != BASSError.BASS_OK)
                                {
                                    break;
                                }
                            } while (bytesRead != 2 * samplesPerPoint);
                        }

                        // Bytes to 16-bit values; a read of 0 leaves this point's slots at 0.
                        int samplesRead = bytesRead / 2;
                        if (samplesRead > 0)
                        {
                            // Mono: the high half of GetLevel2's result gives the peaks, clamped
                            // so the even slot is at least 0 and the odd slot at most 0.
                            if (channels == 1)
                            {
                                long level = Un4seen.Bass.Utils.GetLevel2(buffer, 1, 0, samplesRead);
                                waveformCompressedPoints[0][2 * point] = (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.HighWord(level));
                                waveformCompressedPoints[0][2 * point + 1] = (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.HighWord(level));
                                waveformCompressedPoints[0][2 * point] = Math.Max((short)0, waveformCompressedPoints[0][2 * point]);
                                waveformCompressedPoints[0][2 * point + 1] = Math.Min((short)0, waveformCompressedPoints[0][2 * point + 1]);
                            }
                            else if (info.chans % 2 == 0)
                            {
                                // Even channel counts are handled as pairs: each pair is
                                // de-interleaved into its own buffer, the low half of the level
                                // goes to the pair's first channel and the high half to its
                                // second.
                                short[][] pairs = new short[channels / 2][];
                                for (int pair = 0; pair < channels / 2; pair++)
                                {
                                    int frames = samplesRead / channels;
                                    if (frames > 0)
                                    {
                                        pairs[pair] = new short[frames * 2];
                                        int bufferLength = buffer.Length;
                                        for (int frame = 0; frame < frames; frame++)
                                        {
                                            // Interleaved indexes: with 6 channels, frame 10 of
                                            // pair 1 reads values 62 and 63.
                                            int left = frame * channels + 2 * pair;
                                            int right = frame * channels + 2 * pair + 1;
                                            if (left >= bufferLength || right >= bufferLength)
                                                break;
                                            pairs[pair][2 * frame] = buffer[left];
                                            pairs[pair][2 * frame + 1] = buffer[right];
                                        }
                                        long level = Un4seen.Bass.Utils.GetLevel2(pairs[pair], 2, 0, frames);
                                        waveformCompressedPoints[2 * pair + 1][2 * point] = Math.Max((short)0, (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.HighWord(level)));
                                        waveformCompressedPoints[2 * pair + 1][2 * point + 1] = Math.Min((short)0, (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.HighWord(level)));
                                        waveformCompressedPoints[2 * pair][2 * point] = Math.Max((short)0, (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.LowWord(level)));
                                        waveformCompressedPoints[2 * pair][2 * point + 1] = Math.Min((short)0, (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.LowWord(level)));
                                    }
                                }
                            }
                            else
                            {
                                // Odd channel counts add a last pair made of the final channel and
                                // silence; that channel's peaks are stored without clamping.
                                short[][] pairs = new short[channels / 2 + 1][];
                                for (int pair = 0; pair < channels / 2 + 1; pair++)
                                {
                                    int frames = samplesRead / channels;
                                    if (frames > 0)
                                    {
                                        pairs[pair] = new short[frames * 2];
                                        int bufferLength = buffer.Length;
                                        if (pair == channels / 2)
                                        {
                                            // last odd channel
                                            for (int frame = 0; frame < frames; frame++)
                                            {
                                                int left = frame * channels + 2 * pair;
                                                if (left >= bufferLength)
                                                    break;
                                                pairs[pair][2 * frame] = buffer[left];
                                                pairs[pair][2 * frame + 1] = 0;
                                            }
                                            // The odd channel's level is read from the low half,
                                            // the first channel of its padded pair.
                                            long level = Un4seen.Bass.Utils.GetLevel2(pairs[pair], 2, 0, frames);
                                            waveformCompressedPoints[2 * pair][2 * point] = (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.LowWord(level));
                                            waveformCompressedPoints[2 * pair][2 * point + 1] = (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.LowWord(level));
                                        }
                                        else
                                        {
                                            for (int frame = 0; frame < frames; frame++)
                                            {
                                                int left = frame * channels + 2 * pair;
                                                int right = frame * channels + 2 * pair + 1;
                                                if (left >= bufferLength || right >= bufferLength)
                                                    break;
                                                pairs[pair][2 * frame] = buffer[left];
                                                pairs[pair][2 * frame + 1] = buffer[right];
                                            }
                                            long level = Un4seen.Bass.Utils.GetLevel2(pairs[pair], 2, 0, frames);
                                            waveformCompressedPoints[2 * pair + 1][2 * point] = Math.Max((short)0, (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.HighWord(level)));
                                            waveformCompressedPoints[2 * pair + 1][2 * point + 1] = Math.Min((short)0, (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.HighWord(level)));
                                            waveformCompressedPoints[2 * pair][2 * point] = Math.Max((short)0, (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.LowWord(level)));
                                            waveformCompressedPoints[2 * pair][2 * point + 1] = Math.Min((short)0, (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.LowWord(level)));
                                        }
                                    }
                                }
                            }

                            if (this.waveformGenerateWorker.CancellationPending)
                            {
                                e.Cancel = true;
                                goto finish;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    goto finish;
                }

                // Main passes store the result in MyWaveForm's Wave, temp passes in WaveTemp.
                filename = file;
                if (!isTemp)
                {
                    MyWaveForm.Instance.FileName = file;
                    MyWaveForm.Instance.FramesToRender = frameCount;
                    MyWaveForm.Instance.ChannelNumber = channels;
                    MyWaveForm.Instance.TotalSampleCount = totalSampleCount;
                    color[0] = MyWaveForm.Instance.ColorEnvelopPos;
                    color[1] = MyWaveForm.Instance.ColorEnvelopNeg;
                    color[2] = MyWaveForm.Instance.ColorCenter;
                    color[3] = MyWaveForm.Instance.ColorMargin;

                    MyWaveForm.Instance.Wave = waveformCompressedPoints;                        // heavy works - not cached drawing
                }
                else
                {
                    MyWaveForm.Instance.WaveTemp = waveformCompressedPoints;                        // heavy works - not cached drawing
                }

                // free the decoding stream
                if (stream != 0)
                {
                    Bass.BASS_StreamFree(stream);
                    stream = 0;
                }

                if (!isTemp)
                {
                    // The widest peak-to-peak span over all channels becomes every channel's
                    // scale, as in the caching path.
                    int maxScale = 0;
                    for (int i = 0; i < channels; i++)
                    {
                        if (i < waveformCompressedPoints.Length && waveformCompressedPoints[i] != null && waveformCompressedPoints[i].Length != 0 && i < tscales.Length)
                        {
                            long power = Un4seen.Bass.Utils.GetLevel2(waveformCompressedPoints[i], 1, 0, waveformCompressedPoints[i].Length);
                            int nscale = (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.HighWord(power)) - (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.HighWord(power));
                            maxScale = maxScale > nscale ? maxScale : nscale;
                        }
                    }
                    for (int i = 0; i < channels; i++)
                    {
                        if (i < tscales.Length)
                            tscales[i] = maxScale;
                    }
                    MyWaveForm.Instance.Scales = tscales;
                    MyWaveForm.Instance.HeightScale = this.heightscale;

                    // A cache file is written only when caching is on and the sound is neither
                    // edited, reversed nor extracted, so saved caches hold the plain file.
                    bool isCacheNeeded = waveformOption.IsUseWaveformCaching 
                        && !MainWindowViewModel.Instance.bIsEdited
                        && !MainWindowViewModel.Instance.IsReversed
                        && !WaveformViewModel.Instance.IsExtracted;
                    // Markers are left out only when hidden and no cache is written, so a saved
                    // cache keeps the file's markers.
                    if(elvezoOptions.Instance.WaveformOption.IsHideMarkers && !isCacheNeeded)
                        markers = new List<MarkerClass.MarkerStruct>();
                    else
                        markers = MarkerClass.LoadMarkerInfo(file);
                    MyWaveForm.Instance.ListMarker = markers;

                    // Save to cache
                    if (isCacheNeeded)
                        MyWaveForm.Instance.WaveFormSaveToJSONFile(null);

                    // Notify overlays that a fresh .wf-cache is available
                    string filePath = MyWaveForm.Instance.FileName;
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                            MiniWaveformControl.NotifyForceReload(filePath));
                    }
                }

                if (this.waveformGenerateWorker.CancellationPending)
                {
                    e.Cancel = true;
                    goto finish;
                }

                if(!isTemp)
                {
                    if (!bAutoGainWaveform)           // view settings
                    {
                        for (int i = 0; i < channels; i++)
                        {
                            if (i < tscales.Length)
                                tscales[i] = 65535;
                        }
                    }
                    else
                    {
                        heightscale = 1;
                        MyWaveForm.Instance.HeightScale = this.heightscale;
                    }

                    bradavanCues = new List<Dictionary<string, string>>();
                    if (markers != null)
                    {
                        for (int i = 0; i < markers.Count; i++)
                        {
                            Dictionary<string, string> dic = new Dictionary<string, string>();
                            dic.Add("Text", markers[i].Text);
                            dic.Add("SampleCount", markers[i].SampleCount.ToString());
                            dic.Add("SampleOffset", markers[i].SampleOffset.ToString());
                            dic.Add("SamplePosition", markers[i].SamplePosition.ToString());
                            dic.Add("LoopLength", markers[i].LoopLength.ToString());
                            dic.Add("LoopType", markers[i].LoopType.ToString());
                            dic.Add("PlayCount", markers[i].PlayCount.ToString());

                            bradavanCues.Add(dic);
                        }
                    }
                }

                var finalClonedData = (short[][])waveformCompressedPoints.Clone();

                frameStart = 0;
                frameEnd = totalSampleCount;
                startSec = 0;
                endSec = channelLength;

                if (this.waveformGenerateWorker.CancellationPending)
                {
                    e.Cancel = true;
                    goto finish;
                }

                if (!isTemp)           // if temp, must be redrawn wave from temp to main
                {
                    MainWindowViewModel.Instance.BIsDrawn = true;
                    heightscaleOld = heightscale;

                    // Both branches publish the same values and then start the zoom pass; they
                    // differ only in the order of the sets, with WaveformData last here and
                    // HeightScale last in the other.
                    if (WaveformViewModel.Instance.bPreventPlayingUntilDraw)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            TimeCode = InfoStripViewModel.Instance.IsTC ? MainWindowViewModel.Instance.dTimeCode : 0;
                            FileName = filename;

                            Scales = tscales;

                            Color = color;
                            BradavanCues = bradavanCues;
                            TotalSampleCount = totalSampleCount;
                            ChannelLength = channelLength;

                            FrameStart = frameStart;
                            FrameEnd = frameEnd;
                            StartSec = startSec;
                            EndSec = endSec;

                            HeightScale = heightscale;
                            WaveformData = finalClonedData;
                        });

                        if (!MainWindowViewModel.Instance.bIsBuilding && !waveformOption.IsDisableWaveformZoom)                 // para-workes are canceled in many cases
                        {
                            if (file.StartsWith("http"))
                            {
                                while (MainWindowViewModel.Instance.isDownloading)
                                {
                                    if (this.waveformGenerateWorker.CancellationPending)
                                    {
                                        e.Cancel = true;
                                        goto finish;
                                    }
                                }
                                if (!string.IsNullOrEmpty(MainWindowViewModel.Instance.sCachePath))
                                {
                                    int ix = MainWindowViewModel.Instance.sCachePath.LastIndexOf(".");
                                    var path = MainWindowViewModel.Instance.sCachePath.Substring(0, ix);
                                    file = path + Path.GetExtension(file);
                                }
                                GenerateTempWaveform(file, e);
                            }
                            else
                            {
                                GenerateTempWaveform(file, e);
                            }
                        }
                    }
                    else
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            TimeCode = InfoStripViewModel.Instance.IsTC ? MainWindowViewModel.Instance.dTimeCode : 0;
                            FileName = filename;
                            Color = color;
                            BradavanCues = bradavanCues;
                            Scales = tscales;
                            TotalSampleCount = totalSampleCount;
                            ChannelLength = channelLength;

                            FrameStart = frameStart;
                            FrameEnd = frameEnd;
                            StartSec = startSec;
                            EndSec = endSec;

                            WaveformData = finalClonedData;
                            HeightScale = heightscale;
                        });

                        if (!MainWindowViewModel.Instance.bIsBuilding && !waveformOption.IsDisableWaveformZoom)                 // para-workes are canceled in many cases
                        {
                            if (file.StartsWith("http"))
                            {
                                while (MainWindowViewModel.Instance.isDownloading)
                                {
                                    if (this.waveformGenerateWorker.CancellationPending)
                                    {
                                        e.Cancel = true;
                                        goto finish;
                                    }
                                }
                                if (!string.IsNullOrEmpty(MainWindowViewModel.Instance.sCachePath))
                                {
                                    int ix = MainWindowViewModel.Instance.sCachePath.LastIndexOf(".");
                                    var path = MainWindowViewModel.Instance.sCachePath.Substring(0, ix);
                                    file = path + Path.GetExtension(file);
                                }
                                GenerateTempWaveform(file, e);
                            }
                            else
                            {
                                GenerateTempWaveform(file, e);
                            }
                        }
                    }
                }
                else
                {
                    // repaint Waveform for zoom view mode
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        WaveformDataTemp = finalClonedData;
                    });
                }
            }

            // Every exit lands here to free the stream; for a temp pass the flag then tells
            // polling callers the zoom data is done.
            finish:
            // free the decoding stream
            if (stream != 0)
            {
                Bass.BASS_StreamFree(stream);
            }

            if(isTemp)
            {
                bFinishedCompWaveformTemp = true;
            }
        }

        /// <summary>
        /// Decodes a file, a URL or its local-cloud copy, resamples it through a BASSmix mixer so
        /// the whole length comes out as about pointCount blocks of resPerPoint frames, and reduces
        /// each block to an upper and a lower peak. A main pass stores, caches and publishes the
        /// result, then starts the zoom pass; a temp pass only sets WaveformDataTemp. e may be
        /// null, and then cancellation is not checked.
        /// </summary>
        public async Task GenerateWaveForm(string file, DoWorkEventArgs? e, bool isTemp = false)
        {
            IntPtr nullPointer = IntPtr.Zero;

            bFinishedCompWaveformTemp = false;

            List<MarkerClass.MarkerStruct> markers = new List<MarkerClass.MarkerStruct>();
            short[][] waveformCompressedPoints = new short[0][];
            int mixerChannel = 0;
            int localStream = 0;
            IntPtr localFilePtr = IntPtr.Zero;

            if (this.waveformGenerateWorker.CancellationPending && e != null)
            {
                e.Cancel = true;
                goto finish;
            }

            // In extract or merge mode a main pass only clears the timeline and returns; reversed
            // files and temp passes go on to decode.
            if ( (MainWindowViewModel.Instance.bExtractFlag || WaveformViewModel.Instance.IsExtracted || WaveformViewModel.Instance.IsMerged) 
                && !MainWindowViewModel.Instance.IsReversed 
                && !isTemp)
            {
                // ClearWaveForm runs through the ReactiveUI main-thread scheduler.
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    WaveformTimeline.Instance.ClearWaveForm();
                });

                // This return skips the finish label; no handle or pointer is open yet.
                MainWindowViewModel.Instance.BIsDrawn = true;
                return;
            }

            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            long streamLength = 0;
            try
            {
                if (!file.StartsWith("http"))
                {
                    // The ANSI copy of the path lives in localFilePtr, is reused by each retry and
                    // is freed at finish.
                    localFilePtr = Marshal.StringToHGlobalAnsi(file);
                    if (elvezoOptions.Instance.GeneralOption.IsCloudNAS)
                    {
                        localStream = bass.BASS_StreamCreateFile(false, localFilePtr, 0, 0, bass.BASS_STREAM_DECODE);
                    }
                    else
                    {
                        localStream = bass.BASS_StreamCreateFile(false, localFilePtr, 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                    }

                    // The loop retries every 100 ms. It ends when the stream opens, when the file
                    // cannot be decoded or, when e is given, when the worker is cancelled.
                    while (localStream == 0)
                    {
                        BASSError openError = Bass.BASS_ErrorGetCode();
                        if (openError == BASSError.BASS_ERROR_FILEFORM || openError == BASSError.BASS_ERROR_CODEC)
                        {
                            goto finish;
                        }
                        if (this.waveformGenerateWorker.CancellationPending && e != null)
                        {
                            e.Cancel = true;
                            goto finish;
                        }
                        await Task.Delay(100);
                        if (elvezoOptions.Instance.GeneralOption.IsCloudNAS)
                        {
                            localStream = bass.BASS_StreamCreateFile(false, localFilePtr, 0, 0, bass.BASS_STREAM_DECODE);
                        }
                        else
                        {
                            localStream = bass.BASS_StreamCreateFile(false, localFilePtr, 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                        }
                    }
                }
                else
                {
                    // Temp passes for URLs decode nothing; the main pass later calls the zoom pass
                    // with the local-cloud path instead.
                    if (isTemp)
                        goto finish;
                    
                    // A present local-cloud copy is decoded; otherwise the URL is streamed with
                    // spaces encoded as %20.
                    if (Utils.DetermineLocalCloud(MainWindowViewModel.Instance.cloudTempFullPath))
                    {
                        localStream = Bass.BASS_StreamCreateFile(MainWindowViewModel.Instance.cloudTempFullPath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                    }
                    else
                    {
                        file = file.Replace(" ", "%20");

                        localStream = Bass.BASS_StreamCreateURL(file, 0, BASSFlag.BASS_STREAM_DECODE, (DOWNLOADPROC)null, IntPtr.Zero);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GenerateWaveForm: " + ex.Message);  
                goto finish;
            }

            Bass.BASS_ChannelGetInfo(localStream, info);   // get the file's number of channels

            streamLength = Bass.BASS_ChannelGetLength(localStream);
            channelLength = Bass.BASS_ChannelBytes2Seconds(localStream, Bass.BASS_ChannelGetLength(localStream));
            channels = info.chans;
            
            // mp3 has sample bytes of zero always
            if (Utils.isMP3File(file) && Utils.IsMacOS())
            {
                // On macOS an MP3 takes its channel count from the selected sound's metadata when
                // that sound is this same file.
                var sound = ResultsViewModel.Instance?.SelectedSound;
                if (sound != null && sound.sFullPath != null && sound.sFullPath.Equals(file))
                {
                    channels = (int)sound.channels.Value;
                }
            }
            
            // No channels ends the run at finish with nothing published.
            if (channels == 0)
            {
                goto finish;
            }
            else
            {
                MyWaveForm.Instance.FileName = file;
                MyWaveForm.Instance.ChannelLength = channelLength;

                waveformCompressedPoints = new short[channels][];
                if (this.waveformGenerateWorker.CancellationPending && e != null)
                {
                    e.Cancel = true;
                    goto finish;
                }

                // Shows a reading notice for main passes when threadFlag is set.
                if (threadFlag && !isTemp)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        WaveformViewModel.Instance.WaveformInfo = "Reading File...";
                        WaveformViewModel.Instance.bShowWaveformInfo = true;
                    });
                }

                // amount of frames to create
                int framesToRender = pointCount;
                if (isTemp)
                    framesToRender = pointCount * pointMultiply;

                if (streamLength > Math.Pow(10, 8))                   // .04, .06 - 2GB or more
                    MyWaveForm.Instance.FrameResolution = 0.01;
                else
                    MyWaveForm.Instance.FrameResolution = 0.001;

                // to bring resolution in to 300 samples per point
                int resPerPoint = this.resPerPoint;

                // The temp pass spreads the same frame budget over pointMultiply times as many
                // points: 60 frames each by default. For a 5 s stereo file that becomes 31 frames
                // per point, a 43400 Hz mixer and 7000 points.
                if (isTemp)
                    resPerPoint /= this.pointMultiply;

                // Frames wanted in total: 1400 points * 300 = 420000 by default.
                int resIncrement = (int)(framesToRender * resPerPoint);
                // Frames per channel; 5 s of 44.1 kHz stereo 16-bit is 882000 bytes, giving
                // 220500.
                long frameLength = streamLength / 2 / channels;                                  // length of one frame/channel in bytes - 16 bit ( From Byte To Value )
                totalSampleCount = streamLength / 2 ;

                // Mixer rate as a fraction of the source rate. For 60 s of stereo, 420000 /
                // 2646000 is 0.1587, so 44100 Hz becomes 7000 Hz and the mixer yields 420000
                // frames for the whole file.
                var framesToCalcResolution = (double)resIncrement / (double)frameLength;

                // Short files cannot give resPerPoint frames per point. In the 5 s example the
                // ratio is 1.9, so resPerPoint becomes 220500 / 1400 = 157, the total 219800
                // frames and the mixer rate 43960 Hz.
                if (framesToCalcResolution > 1)
                {
                    resPerPoint = (int)(frameLength / framesToRender);
                    if(resPerPoint == 0)
                    {
                        // Fewer frames than points: one frame per point, and the mixer runs at the
                        // source rate.
                        resIncrement = (int)frameLength;
                        framesToCalcResolution = 1;
                        resPerPoint = 1;
                    }
                    else
                    {
                        // Whole frames only: the total drops to framesToRender * resPerPoint, just
                        // below the file's frame count, and the ratio is recomputed to match.
                        resIncrement = (int)framesToRender * resPerPoint;
                        framesToCalcResolution = (double)resIncrement / (double)frameLength;
                    }
                }
                // Rounded to whole hertz, so the mixer's frame total can differ slightly from
                // resIncrement.
                int nSampleRateForBassMix = (int)Math.Round(info.freq * framesToCalcResolution);

                // A decode-only mixer with the source's channel count at the reduced rate; BASSmix
                // resamples the source to that rate as data is pulled by GetData below.
                mixerChannel = BassMix.BASS_Mixer_StreamCreate(nSampleRateForBassMix, channels, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_MIXER_POSEX);

                // The source starts without a ramp-in and is buffered; if adding it fails, the run
                // ends at finish with nothing published.
                if (BassMix.BASS_Mixer_StreamAddChannel(mixerChannel, localStream, BASSFlag.BASS_MIXER_CHAN_NORAMPIN | BASSFlag.BASS_MIXER_CHAN_BUFFER))
                {
                    double dSecond = Bass.BASS_ChannelBytes2Seconds(localStream, streamLength);
                    // Bytes of mixer output for the same duration: 5 s at 43960 Hz stereo 16-bit
                    // is 879200.
                    int nDataLen = (int)Bass.BASS_ChannelSeconds2Bytes(mixerChannel, dSecond);

                    int tresolution = resIncrement;
                    double[] tscales = new double[channels];

                    // length of one frame/channel in sample points - 16 bit again
                    int framelength = (nDataLen / 2) / channels / resPerPoint;

                    // Points per channel follow from the mixer length: 879200 / 2 / 2 / 157 = 1400
                    // in the 5 s example, so each channel gets 2800 slots.
                    try
                    {
                        long bytesSoFar = 0;
                        for (int i = 0; i < channels; i++)
                        {
                            waveformCompressedPoints[i] = new short[2 * framelength];
                            if(!isTemp)
                                tscales[i] = 65535;
                        }

                        int processedBlocks = 0;
                        do
                        {
                            if (this.waveformGenerateWorker.CancellationPending && e != null)
                            {
                                e.Cancel = true;
                                goto finish;
                            }

                            // Each read asks for framesToRender * resPerPoint frames; in both
                            // examples that is the whole file, so one block usually suffices.
                            int iniSize = framesToRender * channels * 2 * resPerPoint;            // all bytes - high and low
                            short[] achannel = new short[iniSize / 2];
                            // GetData fills achannel with interleaved channels; nSize is in bytes,
                            // so nSize / 2 / channels frames came back.
                            int nSize = Bass.BASS_ChannelGetData(mixerChannel, achannel, iniSize);

                            bytesSoFar += nSize;            // This is the number of bytes it has read so far                 

                            // A read of 0 or less ends reading; slots not reached stay 0.
                            if (nSize <= 0)
                                break;

                            // Jump Point optimze next band
                            for (int framesRead = 0; framesRead < (nSize / 2) / channels; framesRead += resPerPoint)
                            {
                                // framesRead steps by resPerPoint frames, and each step becomes
                                // one point for every channel.
                                for (int nchannel = 0; nchannel < channels; nchannel++)
                                {
                                    if (nchannel >= waveformCompressedPoints.Length || waveformCompressedPoints[nchannel] == null)
                                        continue;

                                    // One frame per point: a positive value goes to the upper
                                    // slot, anything else to the lower slot, with 0 in the other.
                                    if (resPerPoint == 1)
                                    {
                                        int pos = 2 * processedBlocks * framesToRender + 2 * framesRead;
                                        int idx = framesRead * channels + nchannel;
                                        // The slot pair and the source index are both
                                        // bounds-checked before writing.
                                        if (pos + 1 < waveformCompressedPoints[nchannel].Length && idx < achannel.Length)
                                        {
                                            if (achannel[idx] > 0)
                                            {
                                                waveformCompressedPoints[nchannel][pos] = achannel[idx];
                                                waveformCompressedPoints[nchannel][pos + 1] = 0;
                                            }
                                            else
                                            {
                                                waveformCompressedPoints[nchannel][pos] = 0;
                                                waveformCompressedPoints[nchannel][pos + 1] = achannel[idx];
                                            }
                                        }
                                    }
                                    else if(resPerPoint <= 15 & isTemp)
                                    {
                                        // Small temp blocks of up to 15 frames keep only the
                                        // larger-magnitude peak: max 900 and min -1200 sum to
                                        // -300, so -1200 goes to the lower slot and 0 to the upper
                                        // one. Ties keep the positive peak.
                                        short tmax = 0;
                                        short tmin = 0;
                                        int pos = 2 * processedBlocks * framesToRender + 2 * framesRead / resPerPoint;
                                        int achannelLength = achannel.Length;
                                        for (int i = 0; i < resPerPoint; i++)
                                        {
                                            int idx = framesRead * channels + nchannel + i * channels;
                                            if (idx >= achannelLength)
                                                break;
                                            if (achannel[idx] > tmax)
                                                tmax = achannel[idx];
                                            if (achannel[idx] < tmin)
                                                tmin = achannel[idx];
                                        }

                                        short tvalue = 0;
                                        if (tmax + tmin >= 0)
                                            tvalue = tmax;
                                        else
                                            tvalue = tmin;

                                        if (pos + 1 < waveformCompressedPoints[nchannel].Length)
                                        {
                                            if (tvalue > 0)
                                            {
                                                waveformCompressedPoints[nchannel][pos] = tvalue;
                                                waveformCompressedPoints[nchannel][pos + 1] = 0;
                                            }
                                            else
                                            {
                                                waveformCompressedPoints[nchannel][pos] = 0;
                                                waveformCompressedPoints[nchannel][pos + 1] = tvalue;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Normal case: both peaks of the block. max and min start
                                        // at 0, so the upper slot is never below 0 and the lower
                                        // never above 0.
                                        short max = 0;
                                        short min = 0;
                                        // 2 * framesRead / resPerPoint is the point's first slot
                                        // within the block: framesRead 314 at 157 frames per point
                                        // gives slot 4, point 2.
                                        int pos = 2 * processedBlocks * framesToRender + 2 * framesRead / resPerPoint;
                                        int achannelLength = achannel.Length;
                                        for (int i = 0; i < resPerPoint; i++)
                                        {
                                            int idx = framesRead * channels + nchannel + i * channels;
                                            if (idx >= achannelLength)
                                                break;
                                            if (achannel[idx] > max)
                                                max = achannel[idx];
                                            if (achannel[idx] < min)
                                                min = achannel[idx];
                                        }
                                        if (pos + 1 < waveformCompressedPoints[nchannel].Length)
                                        {
                                            waveformCompressedPoints[nchannel][pos] = max;
                                            waveformCompressedPoints[nchannel][pos + 1] = min;
                                        }
                                    }
                                } //for
                            }//for
                            // The next block's points continue after framesToRender points.
                            processedBlocks += 1;
                        } while (bytesSoFar < nDataLen);
                    }
                    catch (Exception ex)
                    {
                        // A read error is logged and whatever was filled is still stored and
                        // published.
                        Utils.LogWrite(LogEventType.Information, "GenerateWaveform: Reading Stream Error " + ex.ToString());
                    }

                    filename = file;
                    if (!isTemp)
                    {
                        MyWaveForm.Instance.FileName = file;
                        // Records the total frame budget, 219800 in the 5 s example, not the point
                        // count.
                        MyWaveForm.Instance.FramesToRender = resIncrement;
                        MyWaveForm.Instance.ChannelNumber = channels;
                        MyWaveForm.Instance.TotalSampleCount = totalSampleCount;
                        color[0] = MyWaveForm.Instance.ColorEnvelopPos;
                        color[1] = MyWaveForm.Instance.ColorEnvelopNeg;
                        color[2] = MyWaveForm.Instance.ColorCenter;
                        color[3] = MyWaveForm.Instance.ColorMargin;
                        
                        MyWaveForm.Instance.Wave = waveformCompressedPoints;                        // heavy works - not cached drawing
                    }
                    else
                    {
                        MyWaveForm.Instance.WaveTemp = waveformCompressedPoints;                        // heavy works - not cached drawing
                    }

                    // free the decoding stream
                    if (localStream != 0)
                    {
                        // Freed as soon as reading ends; zeroing the local stops finish from
                        // freeing it a second time.
                        Bass.BASS_StreamFree(localStream);
                        localStream = 0;
                    }

                    if (!isTemp)
                    {
                        int maxScale = 0;
                        for (int i = 0; i < channels; i++)
                        {
                            if (i < waveformCompressedPoints.Length && waveformCompressedPoints[i] != null && waveformCompressedPoints[i].Length != 0 && i < tscales.Length)
                            {
                                long power = Un4seen.Bass.Utils.GetLevel2(waveformCompressedPoints[i], 1, 0, waveformCompressedPoints[i].Length);
                                int nscale = (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.HighWord(power)) - (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.HighWord(power));
                                maxScale = maxScale > nscale ? maxScale : nscale;
                            }
                        }
                        for (int i = 0; i < channels; i++)
                        {
                            if (i < tscales.Length)
                            {
                                // With auto gain, a scale kept by the main window is reused when
                                // it is not -1, instead of this file's peak span.
                                if (bAutoGainWaveform && MainWindowViewModel.Instance.oldScale != -1)
                                    tscales[i] = MainWindowViewModel.Instance.oldScale;
                                else
                                    tscales[i] = maxScale;
                            }
                        }
                        MyWaveForm.Instance.Scales = tscales;
                        MyWaveForm.Instance.HeightScale = this.heightscale;
                        // Stored as slots / 2, the figure checkCacheDrawing later compares against
                        // the first channel's length.
                        if (waveformCompressedPoints.Length > 0 && waveformCompressedPoints[0] != null)
                            MyWaveForm.Instance.CompressedPointCount = waveformCompressedPoints[0].Length / 2;

                        bool isCacheNeeded = waveformOption.IsUseWaveformCaching 
                            && !MainWindowViewModel.Instance.bIsEdited
                            && !MainWindowViewModel.Instance.IsReversed
                            && !WaveformViewModel.Instance.IsExtracted;
                        if(elvezoOptions.Instance.WaveformOption.IsHideMarkers && !isCacheNeeded)
                            markers = new List<MarkerClass.MarkerStruct>();
                        else
                            markers = MarkerClass.LoadMarkerInfo(file);
                        MyWaveForm.Instance.ListMarker = markers;

                        // Save to cache
                        if (isCacheNeeded)
                            MyWaveForm.Instance.WaveFormSaveToJSONFile(null);

                        // Notify overlays that a fresh .wf-cache is available
                        string filePath = MyWaveForm.Instance.FileName;
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            Dispatcher.UIThread.InvokeAsync(() =>
                                MiniWaveformControl.NotifyForceReload(filePath));
                        }
                    }

                    if (this.waveformGenerateWorker.CancellationPending && e != null)
                    {
                        e.Cancel = true;
                        goto finish;
                    }

                    if(!isTemp)
                    {
                        if (!bAutoGainWaveform)           // view settings
                        {
                            for (int i = 0; i < channels; i++)
                            {
                                if (i < tscales.Length)
                                    tscales[i] = 65535;
                            }
                        }
                        else
                        {
                            heightscale = 1;
                            MyWaveForm.Instance.HeightScale = this.heightscale;
                        }

                        bradavanCues = new List<Dictionary<string, string>>();
                        if (markers != null)
                        {
                            for (int i = 0; i < markers.Count; i++)
                            {
                                Dictionary<string, string> dic = new Dictionary<string, string>();
                                dic.Add("Text", markers[i].Text);
                                dic.Add("SampleCount", markers[i].SampleCount.ToString());
                                dic.Add("SampleOffset", markers[i].SampleOffset.ToString());
                                dic.Add("SamplePosition", markers[i].SamplePosition.ToString());
                                dic.Add("LoopLength", markers[i].LoopLength.ToString());
                                dic.Add("LoopType", markers[i].LoopType.ToString());
                                dic.Add("PlayCount", markers[i].PlayCount.ToString());

                                bradavanCues.Add(dic);
                            }
                        }
                    }

                    var finalClonedData = (short[][])waveformCompressedPoints.Clone();

                    frameStart = 0;
                    frameEnd = totalSampleCount;
                    // Slots in the first channel, or 0 when there is none.
                    int pointNum = (waveformCompressedPoints.Length > 0 && waveformCompressedPoints[0] != null) ? waveformCompressedPoints[0].Length : 0;

                    // Marker controls are redrawn only for main passes outside local-cloud mode.
                    if (!isTemp && !MainWindowViewModel.Instance.isLocalCloud)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            WaveformViewModel.Instance.DrawMarkerControls(pointNum, frameStart, frameEnd, channels);
                        });
                    }

                    if (!isTemp)                        // repaintWaveform
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            // The silence scan gets the source's byte length, not the reduced
                            // mixer length.
                            WaveformViewModel.Instance.DrawSilence(false, streamLength, true);
                        });
                    }

                    startSec = 0;
                    endSec = channelLength;

                    if (this.waveformGenerateWorker.CancellationPending && e != null)
                    {
                        e.Cancel = true;
                        goto finish;
                    }

                    if (!isTemp)           // if temp, must be redrawn wave from temp to main
                    {
                        heightscaleOld = heightscale;

                        MainWindowViewModel.Instance.BIsDrawn = true;

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            TimeCode = InfoStripViewModel.Instance.IsTC ? MainWindowViewModel.Instance.dTimeCode : 0;
                            FileName = filename;

                            Scales = tscales;

                            Color = color;
                            BradavanCues = bradavanCues;
                            TotalSampleCount = totalSampleCount;
                            ChannelLength = channelLength;

                            FrameStart = frameStart;
                            FrameEnd = frameEnd;
                            StartSec = startSec;
                            EndSec = endSec;

                            HeightScale = heightscale;
                            WaveformData = finalClonedData;
                        });

                        // Zoom pass: remote files wait for the download to end and then use the
                        // local-cloud temp path; local files use their own path.
                        if (!waveformOption.IsDisableWaveformZoom)
                        {
                            if (file.StartsWith("http"))
                            {
                                // Spins without a delay until the download flag clears or, when e
                                // is given, the worker is cancelled.
                                while (MainWindowViewModel.Instance.isDownloading)
                                {
                                    if (this.waveformGenerateWorker.CancellationPending && e != null)
                                    {
                                        e.Cancel = true;
                                        goto finish;
                                    }
                                }
                                GenerateTempWaveform(MainWindowViewModel.Instance.cloudTempFullPath, e);
                            }
                            else
                            {
                                GenerateTempWaveform(file, e);
                            }
                        }
                    }
                    else
                    {
                        // repaint Waveform for zoom view mode
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            WaveformDataTemp = finalClonedData;
                        });
                    }
                }
                else
                {
                    goto finish;
                }
            }

            // Every exit after the early extract return comes here; the mixer, the stream and the
            // path pointer are each freed when set, and a temp pass flags itself done.
            finish:
            if (mixerChannel != 0)
            {
                Bass.BASS_StreamFree(mixerChannel);
            }

            // free the decoding stream
            if (localStream != 0)
            {
                Bass.BASS_StreamFree(localStream);
            }

            if (localFilePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(localFilePtr);
            }

            if(isTemp)
            {
                bFinishedCompWaveformTemp = true;
            }
        }

        /// <summary>
        /// Split-set counterpart of GenerateWaveFormForCaching: publishes the data already held by
        /// MyWaveForm.Instance with one channel per part, then runs the split zoom pass
        /// synchronously.
        /// </summary>
        public void GenerateSplitWaveFormForCaching(string file, DoWorkEventArgs e, bool isTemp = false)
        {
            bFinishedCompWaveformTemp = false;

            List<MarkerClass.MarkerStruct> listMarkers = new List<MarkerClass.MarkerStruct>();
            short[][] waveformCompressedPoints = new short[0][];
            int nSplitCount = SoundPlayer.Instance.SplitCount;
            double[] tscales = new double[nSplitCount];

            channelLength = MyWaveForm.Instance.ChannelLength;
            waveformCompressedPoints = MyWaveForm.Instance.Wave;
            resolution = MyWaveForm.Instance.FrameResolution;
            listMarkers = MyWaveForm.Instance.ListMarker;
            totalSampleCount = MyWaveForm.Instance.TotalSampleCount;
            tscales = MyWaveForm.Instance.Scales;

            if (this.waveformGenerateWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            // view settings
            if (!bAutoGainWaveform)
            {
                for (int i = 0; i < nSplitCount; i++)
                {
                    tscales[i] = 65535;
                }
            }
            else
            {
                // Auto gain resets the height scale here without touching MyWaveForm's copy.
                heightscale = 1;
            }

            listMarkers = MyWaveForm.Instance.ListMarker;
            // Without stored markers, bradavanCues keeps its previous list.
            if (listMarkers != null)
            {
                bradavanCues = new List<Dictionary<string, string>>();
                for (int i = 0; i < listMarkers.Count; i++)
                {
                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    dic.Add("Text", listMarkers[i].Text);
                    dic.Add("SampleCount", listMarkers[i].SampleCount.ToString());
                    dic.Add("SampleOffset", listMarkers[i].SampleOffset.ToString());
                    dic.Add("SamplePosition", listMarkers[i].SamplePosition.ToString());
                    dic.Add("LoopLength", listMarkers[i].LoopLength.ToString());
                    dic.Add("LoopType", listMarkers[i].LoopType.ToString());
                    dic.Add("PlayCount", listMarkers[i].PlayCount.ToString());

                    bradavanCues.Add(dic);
                }
            }

            var finalClonedData = (short[][])waveformCompressedPoints.Clone();

            frameStart = 0;
            frameEnd = totalSampleCount;
            startSec = 0;
            endSec = channelLength;

            MainWindowViewModel.Instance.BIsDrawn = true;
            heightscaleOld = heightscale;

            // The two branches differ only in that this one does not set FileName; both then run
            // the zoom pass.
            if (WaveformViewModel.Instance.bPreventPlayingUntilDraw)
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    TimeCode = InfoStripViewModel.Instance.IsTC ? MainWindowViewModel.Instance.dTimeCode : 0;
                    channels = nSplitCount;
                    Color = color;
                    BradavanCues = bradavanCues;
                    Scales = tscales;
                    TotalSampleCount = totalSampleCount;
                    ChannelLength = channelLength;

                    FrameStart = frameStart;
                    FrameEnd = frameEnd;
                    StartSec = startSec;
                    EndSec = endSec;

                    WaveformData = finalClonedData;
                    HeightScale = heightscale;
                });

                GenerateSplitTempWaveform(file, e);
                return;
            }

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                TimeCode = InfoStripViewModel.Instance.IsTC ? MainWindowViewModel.Instance.dTimeCode : 0;
                FileName = filename;
                channels = nSplitCount;
                Color = color;
                BradavanCues = bradavanCues;
                Scales = tscales;
                TotalSampleCount = totalSampleCount;
                ChannelLength = channelLength;

                FrameStart = frameStart;
                FrameEnd = frameEnd;
                StartSec = startSec;
                EndSec = endSec;

                WaveformData = finalClonedData;
                HeightScale = heightscale;
            });

            GenerateSplitTempWaveform(file, e);
        }

        /// <summary>
        /// Decodes a split set, one file per channel, from SoundPlayer's paths. Each part is
        /// resampled by its own one-channel mixer and reduced to peaks; a main pass publishes,
        /// caches and then runs the zoom pass, a temp pass sets WaveformDataTemp. Handles live in
        /// the splitStreams and resampleSplitStreams fields and are freed at finish.
        /// </summary>
        public void GenerateSplitWaveForm_New(string file, DoWorkEventArgs? e, bool isTemp = false)
        {
            bFinishedCompWaveformTemp = false;

            int chans = SoundPlayer.Instance.SplitCount;
            splitStreams = new int[chans];
            double[] tscales = new double[chans];
            resampleSplitStreams = new int[chans];
            string[] patharr = new string[chans];
            int ncount = 0;

            // With no parts nothing is opened and the temp flag is not set.
            if (chans == 0)
                return;

            // Splitted sound files path 
            for (int i = 0; i < chans; i++)
            {
                patharr[i] = SoundPlayer.Instance.SplitPaths[i];
            }

            int npathcount = 0;
            try
            {
                for (int i = 0; i < patharr.Count(); i++)
                {
                    // Missing or empty paths are skipped, so existing files fill the slots in
                    // order and trailing slots stay 0.
                    if (File.Exists(patharr[i]) && patharr[i] != "")
                    {
                        if (npathcount >= chans)
                            break;
                        splitStreams[npathcount] = bass.BASS_StreamCreateFile(false, Marshal.StringToHGlobalAnsi(patharr[i]), 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                        npathcount++;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "GenerateSplitWaveForm_New: " + ex.Message);
                goto finish;
            }

            if (this.waveformGenerateWorker.CancellationPending)
            {
                e.Cancel = true;
                goto finish;
            }

            List<MarkerClass.MarkerStruct> markers = new List<MarkerClass.MarkerStruct>();
            short[][] waveformCompressedPoints = new short[0][];

            if (SoundPlayer.Instance.SplitCount < 1)
                return;

            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            // Length, rate and timing come from the first part only; every part is read for that
            // same duration.
            Bass.BASS_ChannelGetInfo(splitStreams[0], info);   // get the file's number of channels

            long streamLength = Bass.BASS_ChannelGetLength(splitStreams[0]);
            channelLength = Bass.BASS_ChannelBytes2Seconds(splitStreams[0], Bass.BASS_ChannelGetLength(splitStreams[0]));

            int resPerPoint = this.resPerPoint;
            int framesToRender = pointCount;             // amount of frames to create
            if (isTemp)
            {
                framesToRender = pointCount * pointMultiply;
                resPerPoint /= pointMultiply;
            }

            // Counts 16-bit values of the first part, which equals its frame count for a mono
            // part.
            long nTotalSample = streamLength / 2;
            // Same budget rule as GenerateWaveForm; a 5 s mono part of 220500 values gives
            // resPerPoint 157 and 219800 frames.
            var framesToCalcResolution = (double)(framesToRender * resPerPoint) / (double)nTotalSample;

            if (framesToCalcResolution > 1)
            {
                resPerPoint = (int)(nTotalSample / framesToRender);
                if (resPerPoint == 0)
                {
                    framesToCalcResolution = 1;
                    resPerPoint = 1;
                }
                else
                {
                    framesToCalcResolution = (double)(framesToRender * resPerPoint) / (double)nTotalSample;
                }
            }
            // 44100 * 219800 / 220500 = 43960 Hz in that example.
            int nInputSampleFreqForBassMix = (int)Math.Round(info.freq * framesToCalcResolution);

            waveformCompressedPoints = new short[chans][];
            totalSampleCount = streamLength / 2;

            if (this.waveformGenerateWorker.CancellationPending)
            {
                e.Cancel = true;
                goto finish;
            }

            if (threadFlag && !isTemp)
            {
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    WaveformViewModel.Instance.WaveformInfo = "Reading File...";
                    WaveformViewModel.Instance.bShowWaveformInfo = true;
                });
            }

            long processedBytes = 0;
            // Duration of the first part in seconds, used to size every part's read.
            double sec = Bass.BASS_ChannelBytes2Seconds(splitStreams[0], streamLength);

            try
            {
                for (int i = 0; i < chans; i++)
                {
                    // One output channel per part, whatever the part's own channel count.
                    resampleSplitStreams[i] = BassMix.BASS_Mixer_StreamCreate(nInputSampleFreqForBassMix, 1, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_MIXER_POSEX);
                    BASSFlag mix_flag = BASSFlag.BASS_MIXER_CHAN_NORAMPIN | BASSFlag.BASS_MIXER_CHAN_BUFFER;
                    if (!BassMix.BASS_Mixer_StreamAddChannel(resampleSplitStreams[i], splitStreams[i], mix_flag))
                    {
                        goto finish;
                    }
                    // One buffer covers the whole duration at the mixer rate, so a single GetData
                    // normally returns the full channel. In the 5 s example, 219800 samples / 157
                    // give 1400 points. A further read goes on after the points already written,
                    // and reading ends once all of them are written.
                    int nLen = (int)Bass.BASS_ChannelSeconds2Bytes(resampleSplitStreams[i], sec);
                    int nRendered = nLen / 2 / resPerPoint;
                    short[] buffCh = new short[nLen / 2];
                    waveformCompressedPoints[i] = new short[nRendered * 2];

                    int nPoints = 0;   // points written by the reads before this one
                    while (nPoints < nRendered)
                    {
                        int nChannelLength = Bass.BASS_ChannelGetData(resampleSplitStreams[i], buffCh, nLen);
                        if (nChannelLength <= 0)
                            break;

                        processedBytes += nChannelLength;

                        // Jump Point optimize next band
                        for (int framesRead = 0; framesRead < nChannelLength / 2; framesRead += resPerPoint)
                        {
                            if (resPerPoint == 1)
                            {
                                // framesRead advances by 1 in this branch, so the read index and
                                // the point offset coincide.
                                if (2 * (nPoints + framesRead) + 1 < nRendered * 2)
                                {
                                    if (buffCh[framesRead] > 0)
                                    {
                                        waveformCompressedPoints[i][2 * (nPoints + framesRead) + 0] = buffCh[framesRead];
                                        waveformCompressedPoints[i][2 * (nPoints + framesRead) + 1] = 0;
                                    }
                                    else
                                    {
                                        waveformCompressedPoints[i][2 * (nPoints + framesRead) + 0] = 0;
                                        waveformCompressedPoints[i][2 * (nPoints + framesRead) + 1] = buffCh[framesRead];
                                    }
                                }
                            }
                            else if (resPerPoint <= 15 & isTemp)
                            {
                                short tmax = 0;
                                short tmin = 0;
                                for (int j = 0; j < resPerPoint; j++)
                                {
                                    if (framesRead + j >= buffCh.Length)
                                        break;
                                    if (buffCh[framesRead + j] > tmax)
                                        tmax = buffCh[framesRead + j];
                                    if (buffCh[framesRead + j] < tmin)
                                        tmin = buffCh[framesRead + j];
                                }

                                short tvalue = 0;
                                if (tmax + tmin >= 0)
                                    tvalue = tmax;
                                else
                                    tvalue = tmin;

                                // Point p of this read lands at 2 * (nPoints + p); writes beyond
                                // nRendered points are dropped.
                                if (2 * nPoints + 2 * framesRead / resPerPoint + 1 < nRendered * 2)
                                {
                                    if (tvalue > 0)
                                    {
                                        waveformCompressedPoints[i][2 * nPoints + 2 * framesRead / resPerPoint + 0] = tvalue;
                                        waveformCompressedPoints[i][2 * nPoints + 2 * framesRead / resPerPoint + 1] = 0;
                                    }
                                    else
                                    {
                                        waveformCompressedPoints[i][2 * nPoints + 2 * framesRead / resPerPoint + 0] = 0;
                                        waveformCompressedPoints[i][2 * nPoints + 2 * framesRead / resPerPoint + 1] = tvalue;
                                    }
                                }
                            }
                            else
                            {
                                short max = 0;
                                short min = 0;
                                for (int j = 0; j < resPerPoint; j++)
                                {
                                    if (framesRead + j >= buffCh.Length)
                                        break;
                                    if (buffCh[framesRead + j] > max) max = buffCh[framesRead + j];
                                    if (buffCh[framesRead + j] < min) min = buffCh[framesRead + j];
                                }
                                if (2 * nPoints + 2 * framesRead / resPerPoint + 1 < nRendered * 2)
                                {
                                    waveformCompressedPoints[i][2 * nPoints + 2 * framesRead / resPerPoint + 0] = max;
                                    waveformCompressedPoints[i][2 * nPoints + 2 * framesRead / resPerPoint + 1] = min;
                                }
                            }
                        }
                        // Advances by the points this read covered, rounding up: 219800 values at
                        // 157 per point add 1400.
                        nPoints += (nChannelLength / 2 + resPerPoint - 1) / resPerPoint;

                        if (this.waveformGenerateWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            goto finish;
                        }
                        filename = SoundPlayer.Instance.pathSplit;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Information, "GenerateSplitWaveform_New: Reading Stream Error " + ex.ToString());
            }

            // Scales start at full range and are replaced by the shared peak span for main passes.
            for (int i = 0; i < chans; i++)
            {
                tscales[i] = 65535;
            }

            if (!isTemp)
            {
                MyWaveForm.Instance.FileName = SoundPlayer.Instance.pathSplit;
                MyWaveForm.Instance.ChannelLength = channelLength;
                MyWaveForm.Instance.FramesToRender = ncount;
                MyWaveForm.Instance.ChannelNumber = chans;
                MyWaveForm.Instance.TotalSampleCount = totalSampleCount;
                MyWaveForm.Instance.Wave = waveformCompressedPoints;

                if (streamLength > Math.Pow(10, 8))                   // .04, .06 - 2GB or more
                    MyWaveForm.Instance.FrameResolution = 0.01;
                else
                    MyWaveForm.Instance.FrameResolution = 0.001;

                color[0] = MyWaveForm.Instance.ColorEnvelopPos;
                color[1] = MyWaveForm.Instance.ColorEnvelopNeg;
                color[2] = MyWaveForm.Instance.ColorCenter;
                color[3] = MyWaveForm.Instance.ColorMargin;

                int tms = 0;
                for (int i = 0; i < chans; i++)
                {
                    // Peak span per part, with the largest kept for all parts, as in the other
                    // generators.
                    long power = Un4seen.Bass.Utils.GetLevel2(waveformCompressedPoints[i], 1, 0, waveformCompressedPoints[i].Count());
                    int nscale = (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.HighWord(power)) - (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.HighWord(power));
                    tms = tms > nscale ? tms : nscale;
                }
                for (int i = 0; i < chans; i++)
                {
                    tscales[i] = tms;
                }
                MyWaveForm.Instance.Scales = tscales;
                MyWaveForm.Instance.HeightScale = this.heightscale;
                MyWaveForm.Instance.CompressedPointCount = waveformCompressedPoints[0].Count() / 2;

                // Markers load only for the part whose name marks it as the first: the five
                // characters ending three before the end must contain .l., _1., _01. or .a1.;
                // drum_01.wav gives m_01. and qualifies.
                string pathBuild = file.Substring(file.Length - 8);
                String temp = pathBuild.Remove(pathBuild.Length - 3);
                if (temp.ToLower().Contains(".l.") || temp.Contains("_1.") || temp.Contains("_01.") || temp.ToLower().Contains(".a1."))
                {
                    markers = MarkerClass.LoadMarkerInfo(file);
                    MyWaveForm.Instance.ListMarker = markers;
                }

                bool isCacheNeeded = waveformOption.IsUseWaveformCaching
                    && !MainWindowViewModel.Instance.bIsEdited
                    && !MainWindowViewModel.Instance.IsReversed
                    && !WaveformViewModel.Instance.IsExtracted;
                if (isCacheNeeded)
                    MyWaveForm.Instance.WaveFormSaveToJSONFile(null);

                // Notify overlays that a fresh .wf-cache is available
                string filePath = MyWaveForm.Instance.FileName;
                if (!string.IsNullOrEmpty(filePath))
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                        MiniWaveformControl.NotifyForceReload(filePath));
                }
                // A main pass with no file name reports the split cache path to overlays instead.
                string splitCachePath = MainWindowViewModel.Instance.sCachePath;
                if (string.IsNullOrEmpty(filePath) && !string.IsNullOrEmpty(splitCachePath))
                {
                    Dispatcher.UIThread.InvokeAsync(() =>
                        MiniWaveformControl.NotifySplitWaveformCacheSaved(splitCachePath));
                }
            }
            else
            {
                MyWaveForm.Instance.WaveTemp = waveformCompressedPoints;
            }

            // view settings
            if (!bAutoGainWaveform)
            {
                for (int i = 0; i < chans; i++)
                {
                    tscales[i] = 65535;
                }
            }
            else
            {
                heightscale = 1;
            }

            // When no markers were loaded the list is empty, so the cues become an empty list.
            if (!isTemp && markers != null)
            {
                bradavanCues = new List<Dictionary<string, string>>();
                for (int i = 0; i < markers.Count; i++)
                {
                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    dic.Add("Text", markers[i].Text);
                    dic.Add("SampleCount", markers[i].SampleCount.ToString());
                    dic.Add("SampleOffset", markers[i].SampleOffset.ToString());
                    dic.Add("SamplePosition", markers[i].SamplePosition.ToString());
                    dic.Add("LoopLength", markers[i].LoopLength.ToString());
                    dic.Add("LoopType", markers[i].LoopType.ToString());
                    dic.Add("PlayCount", markers[i].PlayCount.ToString());

                    bradavanCues.Add(dic);
                }
            }

            if (this.waveformGenerateWorker.CancellationPending)
            {
                e.Cancel = true;
                goto finish;
            }

            var finalClonedData = (short[][])waveformCompressedPoints.Clone();

            frameStart = 0;
            frameEnd = totalSampleCount;
            startSec = 0;
            endSec = channelLength;

            if (!isTemp)
            {
                MainWindowViewModel.Instance.BIsDrawn = true;
                heightscaleOld = heightscale;

                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    TimeCode = InfoStripViewModel.Instance.IsTC ? MainWindowViewModel.Instance.dTimeCode : 0;
                    FileName = filename;
                    channels = chans;
                    Color = color;
                    BradavanCues = bradavanCues;
                    Scales = tscales;
                    TotalSampleCount = totalSampleCount;
                    ChannelLength = channelLength;

                    FrameStart = frameStart;
                    FrameEnd = frameEnd;
                    StartSec = startSec;
                    EndSec = endSec;

                    WaveformData = finalClonedData;
                    HeightScale = heightscale;
                });

                GenerateSplitTempWaveform(file, e);
            }
            else
            {
                // repaint Waveform for zoom view mode
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    WaveformDataTemp = finalClonedData;
                });
            }

            // Frees every per-part handle even on early exits; slots never opened hold 0 and are
            // skipped.
            finish:
            for (int i = 0; i < chans; i++)
            {
                if (splitStreams[i] != 0)
                    Bass.BASS_StreamFree(splitStreams[i]);

                if (resampleSplitStreams[i] != 0)
                    Bass.BASS_StreamFree(resampleSplitStreams[i]);
            }

            if (isTemp)
            {
                bFinishedCompWaveformTemp = true;
            }
        }
        
        #endregion

        /// <summary>
        /// Shares activeStreamHandle with ActiveStreamHandle but raises its change under the
        /// FileStreamHandle name.
        /// </summary>
        public int FileStreamHandle
        {
            get { return activeStreamHandle; }
            protected set
            {
                int old = activeStreamHandle;
                activeStreamHandle = value;
                if (old != activeStreamHandle)
                    NotifyPropertyChanged("FileStreamHandle");
            }
        }

        public int ActiveStreamHandle
        {
            get { return activeStreamHandle; }
            protected set
            {
                int old = activeStreamHandle;
                activeStreamHandle = value;
                if (old != activeStreamHandle)
                    NotifyPropertyChanged("ActiveStreamHandle");
            }
        }

        /// <summary>
        /// Argument handed to the generate worker by GenerateWaveformData and RunWorkerCompleted.
        /// </summary>
        private class WaveformGenerationParams
        {
            public WaveformGenerationParams(int points, string path, bool threadFlag, bool isTemp)
            {
                this.Points = points;
                this.Path = path;
                this.ThreadFlag = threadFlag;
                this.IsTemp = isTemp;
            }
            public int Points { get; protected set; }
            public string Path { get; protected set; }
            public bool ThreadFlag { get; protected set; }
            public bool IsTemp { get; protected set; }
        }

        /// <summary>
        /// Argument for the build worker: the sound row, the target .wf path and the split settings
        /// that choose the split builder.
        /// </summary>
        public class WaveformBuildParams
        {
            public WaveformBuildParams(
                SoundViewModel row, 
                string cachePath, 
                MainWindowViewModel.SplitWFParams parms)
            {
                Row = row;
                CachePath = cachePath;
                SplitParams = parms;
            }
            public SoundViewModel Row { get; protected set; }
            public string CachePath { get; protected set; }
            public MainWindowViewModel.SplitWFParams SplitParams { get; protected set; }
        }

        /// <summary>
        /// Starts a cache build. If one is running it is cancelled and this request is dropped, not
        /// queued, so the caller has to ask again.
        /// </summary>
        public void BuildWaveformData(SoundViewModel ritem, string cachePath, MainWindowViewModel.SplitWFParams parms)
        {
            if (waveformBuildWorker.IsBusy)               // only one thread at the same time
            {
                Utils.LogWrite(LogEventType.Information, "BuildWaveformData: IsBusy path=" + ritem.sFullPath);
                waveformBuildWorker.CancelAsync();
                return;
            }
            if (!waveformBuildWorker.IsBusy)
                this.waveformBuildWorker.RunWorkerAsync(
                    new WaveformEngine.WaveformBuildParams(ritem, cachePath, parms)
            );
        }

        /// <summary>
        /// Split settings with IsSplit go to BuildSplitWaveform; everything else to BuildWaveform.
        /// </summary>
        private void waveformBuildWorker_DoWork(object? sender, DoWorkEventArgs e)
        {
            WaveformBuildParams parms = e.Argument as WaveformBuildParams;
            MainWindowViewModel.SplitWFParams splitParams = parms.SplitParams;
            if (splitParams != null && splitParams.IsSplit)
            {
                BuildSplitWaveform(parms, e);
                return;
            }
            // BuildWaveform is async void: if its open-retry loop awaits, this method returns and
            // the worker reports completion while the build continues.
            BuildWaveform(parms, e);
        }

        /// <summary>
        /// Only cancellation is reported here; results are read from IsBuiltResult.
        /// </summary>
        private void waveformBuildWorker_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Utils.SetMark("Build of .wf cache file Skipped.", true, false);
                Utils.LogWrite(LogEventType.Information, "waveformBuildWorker_RunWorkerCompleted: Skipped");
            }
        }

            /// <summary>
            /// Decodes one file into a .wf cache at parms.CachePath without touching the displayed
            /// waveform, using the same mixer reduction as GenerateWaveForm. It sets IsBuiltResult
            /// to Completed, Cancelled or Other and frees its handles at finish.
            /// </summary>
            public async void BuildWaveform(WaveformBuildParams parms, DoWorkEventArgs e)
        {
            SoundViewModel ritem = parms.Row;
            string cachePath = parms.CachePath;
            if (ritem == null)
                return;

            // for building waveform path is audio file path not cache path
            List<MarkerClass.MarkerStruct> markers = new List<MarkerClass.MarkerStruct>();
            short[][] waveformCompressedPoints = new short[0][];

            // amount of frames to create
            int framesToRender = this.pointCount;

            string filePath = "";
            filePath = ritem.sFullPath;
            // Backslashes become forward slashes; the cache stores this form as its file name.
            filePath = filePath.Replace("\\", "/");

            BASS_CHANNELINFO infoB = new BASS_CHANNELINFO();
            long streamLength = 0;
            double seconds;
            int mixerChannel = 0;
            IntPtr filePathPtr = IntPtr.Zero;
            try
            {
                // Local cloud
                if (!filePath.StartsWith("http"))
                {
                    // ANSI copy of the path, reused by each retry and freed at finish.
                    filePathPtr = Marshal.StringToHGlobalAnsi(filePath);
                    if (elvezoOptions.Instance.GeneralOption.IsCloudNAS)
                    {
                        bStream = bass.BASS_StreamCreateFile(false, filePathPtr, 0, 0, bass.BASS_STREAM_DECODE);
                    }
                    else
                    {
                        bStream = bass.BASS_StreamCreateFile(false, filePathPtr, 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                    }

                    // The loop retries every 100 ms until the stream opens; if the build is
                    // cancelled first, it ends marked Cancelled, and a file that cannot be decoded
                    // ends it marked Other.
                    while (bStream == 0)
                    {
                        BASSError openError = Bass.BASS_ErrorGetCode();
                        if (openError == BASSError.BASS_ERROR_FILEFORM || openError == BASSError.BASS_ERROR_CODEC)
                        {
                            this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                            goto finish;
                        }
                        if (this.waveformBuildWorker.CancellationPending == true)
                        {
                            this.IsBuiltResult = MainWindowViewModel.BuildResult.Cancelled;
                            e.Cancel = true;
                            goto finish;
                        }
                        await Task.Delay(100);
                        if (elvezoOptions.Instance.GeneralOption.IsCloudNAS)
                        {
                            bStream = bass.BASS_StreamCreateFile(false, filePathPtr, 0, 0, bass.BASS_STREAM_DECODE);
                        }
                        else
                        {
                            bStream = bass.BASS_StreamCreateFile(false, filePathPtr, 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                        }
                    }
                }
                else
                {
                    // Local cloud temp file
                    if (filePath.ToLower().StartsWith("https://prosoundeffects") && Utils.DetermineLocalCloud(MainWindowViewModel.Instance.cloudTempFullPath))
                    {
                        // Remote files are built only from an existing local-cloud copy for this
                        // one host prefix; other URLs open no stream here.
                        bStream = Bass.BASS_StreamCreateFile(MainWindowViewModel.Instance.cloudTempFullPath, 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "BuildWaveform: " + ex.Message);
                this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                goto finish;
            }

            Bass.BASS_ChannelGetInfo(bStream, infoB);   // get the file's number of channels
            streamLength = Bass.BASS_ChannelGetLength(bStream);
            seconds = Bass.BASS_ChannelBytes2Seconds(bStream, Bass.BASS_ChannelGetLength(bStream));

            // Goes through the channels property, so a build also changes the engine's shared
            // channel count and can raise Channels from the worker thread.
            channels = infoB.chans;

            if (channels == 0)
            {
                this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                Utils.LogWrite(LogEventType.Information, "BuildWaveform: channel count is zero");
                goto finish;
            }
            else
            {
                // Reading Stream (Souce-File)
                waveformCompressedPoints = new short[channels][];

                int resPerPoint = this.resPerPoint;

                // Same budget as GenerateWaveForm: pointCount points of up to resPerPoint frames,
                // shrunk for short files; there is no temp variant here.
                int resIncrement = framesToRender * resPerPoint;

                long frameLength = streamLength / 2 / (long)channels;   // length of one frame/channel in bytes - 16 bit ( From Byte To Value )
                totalSampleCount = streamLength / 2;
                double framesToCalcResolution = (double)resIncrement / (double)frameLength;
                if (framesToCalcResolution > 1)
                {
                    resPerPoint = (int)(frameLength / framesToRender);
                    if(resPerPoint == 0)
                    {
                        resIncrement = (int)frameLength;
                        framesToCalcResolution = 1;
                        resPerPoint = 1;
                    }
                    else
                    {
                        resIncrement = (int)framesToRender * resPerPoint;
                        framesToCalcResolution = (double)resIncrement / (double)frameLength;
                    }
                }
                // Mixer rate scaled so the output holds about resIncrement frames; 60 s at 44100
                // Hz becomes 7000 Hz.
                int nInputFrequencyForBassMix = (int)Math.Round(infoB.freq * framesToCalcResolution);

                mixerChannel = BassMix.BASS_Mixer_StreamCreate(nInputFrequencyForBassMix, channels, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_MIXER_POSEX);
                BASSFlag mix_flag = BASSFlag.BASS_MIXER_CHAN_NORAMPIN | BASSFlag.BASS_MIXER_CHAN_BUFFER;
                if (! BassMix.BASS_Mixer_StreamAddChannel(mixerChannel, bStream, mix_flag) )
                {
                    this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                    Utils.LogWrite(LogEventType.Information, "BuildWaveform: Can't Create Mixer Channel");
                    goto finish;
                }

                double seconds1 = Bass.BASS_ChannelBytes2Seconds(bStream, streamLength);
                // Bytes of mixer output for the file's duration; the read loop runs until this
                // many have been consumed.
                int nResLen = (int)Bass.BASS_ChannelSeconds2Bytes(mixerChannel, seconds1);

                double[] tscales = new double[infoB.chans];

                // length of one frame/channel in sample points - 16 bit again
                int framelength = (nResLen / 2) / infoB.chans / resPerPoint;

                if (this.waveformBuildWorker.CancellationPending)
                {
                    e.Cancel = true;
                    this.IsBuiltResult = MainWindowViewModel.BuildResult.Cancelled;
                    goto finish;
                }
               
                int processedBlocks = 0;
                try
                {
                    long bytesSoFar = 0;
                    for (int i = 0; i < channels; i++)
                    {
                        waveformCompressedPoints[i] = new short[2 * framelength];
                        if (!isTemp)
                            tscales[i] = 65535;
                    }

                    do
                    {
                        int iniSize = framesToRender * channels * 2 * resPerPoint;            // all bytes - high and low
                        short[] achannel = new short[iniSize / 2];
                        int nSize = Bass.BASS_ChannelGetData(mixerChannel, achannel, iniSize);  //  ( 176400 Bytes, 44.1Khz )

                        bytesSoFar += nSize;            // This is the number of bytes it has read so far                 

                        if (nSize <= 0)
                        {
                            break;
                        }

                        // Checked after every read so a cancel stops the build within one block.
                        if (this.waveformBuildWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            this.IsBuiltResult = MainWindowViewModel.BuildResult.Cancelled;
                            goto finish;
                        }

                        // Jump Point optimze next band
                        for (int framesRead = 0; framesRead < (nSize / 2) / channels; framesRead += resPerPoint)
                        {
                            for (int nchannel = 0; nchannel < channels; nchannel++)
                            {
                                if (nchannel < waveformCompressedPoints.Length && waveformCompressedPoints[nchannel] != null)
                                {
                                    // Index of the point's lower slot; both slots are written only
                                    // when it is in range.
                                    int lastPos = 2 * processedBlocks * framesToRender + 2 * framesRead / resPerPoint + 1;
                                    int idx = framesRead * channels + nchannel;
                                    if (resPerPoint == 1)
                                    {
                                        if (idx < achannel.Length)
                                        {
                                            if (achannel[idx] > 0)
                                            {
                                                if (lastPos < waveformCompressedPoints[nchannel].Length)
                                                {
                                                    waveformCompressedPoints[nchannel][2 * processedBlocks * framesToRender + 2 * framesRead] = achannel[idx];
                                                    waveformCompressedPoints[nchannel][2 * processedBlocks * framesToRender + 2 * framesRead + 1] = 0;
                                                }
                                            }
                                            else if (lastPos < waveformCompressedPoints[nchannel].Length)
                                            {
                                                waveformCompressedPoints[nchannel][2 * processedBlocks * framesToRender + 2 * framesRead] = 0;
                                                waveformCompressedPoints[nchannel][2 * processedBlocks * framesToRender + 2 * framesRead + 1] = achannel[idx];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        short max = 0;
                                        short min = 0;
                                        int achannelLength = achannel.Length;
                                        for (int i = 0; i < resPerPoint; i++)
                                        {
                                            int sampleIdx = framesRead * channels + nchannel + i * channels;
                                            if (sampleIdx >= achannelLength)
                                                break;
                                            if (achannel[sampleIdx] > max) max = achannel[sampleIdx];
                                            if (achannel[sampleIdx] < min) min = achannel[sampleIdx];
                                        }
                                        if (lastPos < waveformCompressedPoints[nchannel].Length)
                                        {
                                            waveformCompressedPoints[nchannel][2 * processedBlocks * framesToRender + 2 * framesRead / resPerPoint] = max;
                                            waveformCompressedPoints[nchannel][2 * processedBlocks * framesToRender + 2 * framesRead / resPerPoint + 1] = min;
                                        }
                                    }
                                }
                            }
                        }//for
                        processedBlocks += 1;
                    } while (bytesSoFar < nResLen);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Information, "BuildWaveform: Reading Stream Error " + ex.ToString());
                }

                // free the decoding stream
                if (bStream != 0)
                {
                    Bass.BASS_StreamFree(bStream);
                    bStream = 0;
                }

                if (this.waveformBuildWorker.CancellationPending)
                {
                    e.Cancel = true;
                    this.IsBuiltResult = MainWindowViewModel.BuildResult.Cancelled;
                    goto finish;
                }

                int tms = 0;
                if (waveformCompressedPoints == null || waveformCompressedPoints.Length == 0)
                {
                    Utils.LogWrite(LogEventType.Error, "BuildWaveform: waveformCompressedPoints is null or empty");
                    this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                    goto finish;
                }

                // Clamps the channel count to the arrays actually allocated before scaling.
                if (channels <= 0 || channels > waveformCompressedPoints.Length)
                {
                    Utils.LogWrite(LogEventType.Error, $"BuildWaveform: Invalid channel count: {channels}");
                    channels = Math.Min(waveformCompressedPoints.Length, Math.Max(1, channels));
                }

                for (int i = 0; i < channels; i++)
                {
                    if (i >= waveformCompressedPoints.Length || waveformCompressedPoints[i] == null)
                    {
                        Utils.LogWrite(LogEventType.Error, $"BuildWaveform: waveformCompressedPoints[{i}] is null or index out of bounds");
                        this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                        goto finish;
                    }
                    
                    try
                    {
                        // Peak-span scaling as in GenerateWaveForm; a failure for one channel is
                        // logged and that channel does not raise tms.
                        long power = Un4seen.Bass.Utils.GetLevel2(waveformCompressedPoints[i], 1, 0, waveformCompressedPoints[i].Count());
                        int nscale = (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.HighWord(power)) - (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.HighWord(power));
                        tms = tms > nscale ? tms : nscale;
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"BuildWaveform: Exception processing level for channel {i}: {ex.Message}");
                    }
                }

                if (tscales == null || tscales.Length < channels)
                {
                    Utils.LogWrite(LogEventType.Error, "BuildWaveform: tscales array is null or too small");
                    try
                    {
                        tscales = new double[Math.Max(1, channels)];
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, $"BuildWaveform: Failed to create tscales array: {ex.Message}");
                        this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                        goto finish;
                    }
                }

                if (channels <= 0 || channels > tscales.Length)
                {
                    Utils.LogWrite(LogEventType.Error, $"BuildWaveform: Invalid channel count for tscales: {channels}");
                    channels = Math.Min(tscales.Length, Math.Max(1, channels));
                }

                try
                {
                    for (int i = 0; i < channels; i++)
                    {
                        if (bAutoGainWaveform && MainWindowViewModel.Instance.oldScale != -1)
                            tscales[i] = MainWindowViewModel.Instance.oldScale;
                        else
                            tscales[i] = tms;
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"BuildWaveform: Exception setting tscales: {ex.Message}");
                    this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                    goto finish;
                }

                #region Alloc Temp - Not Released To Class
                // A separate MyWaveForm holds the build result, so MyWaveForm.Instance and the
                // displayed data are left alone.
                MyWaveForm mObj = new MyWaveForm();
                mObj.FileName = filePath;
                mObj.ChannelLength = seconds;
                mObj.FramesToRender = resIncrement;
                mObj.ChannelNumber = channels;
                mObj.TotalSampleCount = totalSampleCount;
                mObj.Wave = waveformCompressedPoints;
                mObj.Scales = tscales;
                // The cache stores a height scale of 1 whatever the current view uses.
                mObj.HeightScale = 1f;
                if (waveformCompressedPoints != null && waveformCompressedPoints.Length > 0 && waveformCompressedPoints[0] != null)
                {
                    mObj.CompressedPointCount = (int)(waveformCompressedPoints[0].Count() / 2);
                }
                else
                {
                    Utils.LogWrite(LogEventType.Error, "BuildWaveform: waveformCompressedPoints is null or empty");
                    this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                    goto finish;
                }
                // Markers are always loaded here, whatever the hide option.
                markers = MarkerClass.LoadMarkerInfo(filePath);
                mObj.ListMarker = markers;

                // Same 100,000,000-byte threshold as the display path: 10 ms frames above it, 1 ms
                // below.
                if (streamLength > Math.Pow(10, 8))                   // .04, .06 - 2GB or more
                    mObj.FrameResolution = 0.01;                      // seconds per frame
                else
                    mObj.FrameResolution = 0.001;

                mObj.WaveFormSaveToJSONFile(cachePath);

                mObj = null;
                #endregion

                this.IsBuiltResult = MainWindowViewModel.BuildResult.Completed;
            }

            finish:
            if (mixerChannel != 0)
                Bass.BASS_StreamFree(mixerChannel);
            if (bStream != 0)
                Bass.BASS_StreamFree(bStream);
            if (filePathPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(filePathPtr);
        }

        /// <summary>
        /// Builds one .wf cache for a split set, turning each part into one channel through its own
        /// one-channel mixer. Returns true only after the cache is saved; IsBuiltResult follows the
        /// same rules as BuildWaveform.
        /// </summary>
        public bool BuildSplitWaveform(WaveformEngine.WaveformBuildParams parms, DoWorkEventArgs e)
        {
            bool bSuccess = false;
            SoundViewModel ritem = parms.Row;
            string cachePath = parms.CachePath;

            if ( ritem == null)
                return bSuccess;

            // for building waveform path is audio file path not cache path
            List<MarkerClass.MarkerStruct> markers = new List<MarkerClass.MarkerStruct>();
            short[][] waveformCompressedPoints = new short[0][];

            string filePath = ritem.sFullPath;
            filePath = filePath.Replace("\\", "/");

            int chans = parms.SplitParams.SplitCount;

            if (chans == 0)
            {
                this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                Utils.LogWrite(LogEventType.Information, "BuildSplitWaveform: Split channel count is zero");
                return bSuccess;
            }

            // Local arrays with the fields' names, so these handles are freed only at this
            // method's finish and ClearWaveformData never sees them.
            int[] splitStreams = new int[chans];
            double[] tscales = new double[chans];
            int[] resampleSplitStreams = new int[chans];
            // SplitPaths is read at up to 16 slots; callers pass one entry per part. Only the
            // first chans existing files are opened.
            string[] patharr = new string[16];
            int ncount = 0;

            // Splitted sound files path 
            for (int i = 0; i < 16 && i < parms.SplitParams.SplitPaths.Length; i++)
            {
                patharr[i] = parms.SplitParams.SplitPaths[i];
            }
            int npathcount = 0;
            try
            {
                for (int i = 0; i < patharr.Count(); i++)
                {
                    if (File.Exists(patharr[i]) && !patharr[i].Equals(""))
                    {
                        if (npathcount >= chans)
                            break;
                        splitStreams[npathcount] = bass.BASS_StreamCreateFile(false, Marshal.StringToHGlobalAnsi(patharr[i]), 0, 0, bass.BASS_STREAM_DECODE | bass.BASS_STREAM_PRESCAN);
                        npathcount++;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, "BuildSplitWaveform: " + ex.Message);
                this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                goto finish;
            }

            if (this.waveformBuildWorker.CancellationPending)
            {
                this.IsBuiltResult = MainWindowViewModel.BuildResult.Cancelled;
                e.Cancel = true;
                goto finish;
            }

            BASS_CHANNELINFO infoB = new BASS_CHANNELINFO();
            // Timing comes from the first part, as in GenerateSplitWaveForm_New.
            Bass.BASS_ChannelGetInfo(splitStreams[0], infoB);   // get the file's number of channels

            long streamLength = Bass.BASS_ChannelGetLength(splitStreams[0]);
            double seconds = Bass.BASS_ChannelBytes2Seconds(splitStreams[0], Bass.BASS_ChannelGetLength(splitStreams[0]));

            long splitSampleCount = streamLength / 2;

            int framesToRender = pointCount;             // amount of frames to create
            int resPerPoint = this.resPerPoint;

            long nTotalSample = streamLength / 2;
            var framesToCalcResolution = (double)(framesToRender * resPerPoint) / (double)nTotalSample;

            if (framesToCalcResolution > 1)
            {
                resPerPoint = (int)(nTotalSample / framesToRender);
                if (resPerPoint == 0)
                {
                    framesToCalcResolution = 1;
                    resPerPoint = 1;
                }
                else
                {
                    framesToCalcResolution = (double)(framesToRender * resPerPoint) / (double)nTotalSample;
                }
            }
            int nInputSampleFreqForBassMix = (int)Math.Round(infoB.freq * framesToCalcResolution);

            // Reading Stream (Souce-File)
            waveformCompressedPoints = new short[chans][];
            if (this.waveformBuildWorker.CancellationPending)
            {
                this.IsBuiltResult = MainWindowViewModel.BuildResult.Cancelled;
                e.Cancel = true;
                goto finish;
            }

            long processedBytes = 0;

            double sec = Bass.BASS_ChannelBytes2Seconds(splitStreams[0], streamLength);

            int nLen = 0;
            int nRendered = 0;

            try
            {
                for (int i = 0; i < chans; i++)
                {
                    resampleSplitStreams[i] = BassMix.BASS_Mixer_StreamCreate(nInputSampleFreqForBassMix, 1, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_MIXER_POSEX);
                    BASSFlag mix_flag = BASSFlag.BASS_MIXER_CHAN_NORAMPIN | BASSFlag.BASS_MIXER_CHAN_BUFFER;
                    if ( !BassMix.BASS_Mixer_StreamAddChannel( resampleSplitStreams[i], splitStreams[i], mix_flag) )
                    {
                        this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                        Utils.LogWrite(LogEventType.Information, "BuildSplitWaveform: Can't Create Mixer Channel");
                        goto finish;
                    }
                    // nLen covers the first file's whole duration at the mixer rate, so one read
                    // normally fills the channel; a further read goes on after the points already
                    // written, and reading ends once all of them are written.
                    nLen = (int)Bass.BASS_ChannelSeconds2Bytes(resampleSplitStreams[i], sec);
                    // Same per-part sizing as GenerateSplitWaveForm_New: one read normally fills
                    // the whole channel.
                    nRendered = nLen / 2 / resPerPoint;
                    short[] buffCh = new short[nLen / 2];
                    waveformCompressedPoints[i] = new short[nRendered * 2];
                    int nPoints = 0;   // points written by the reads before this one
                    while (nPoints < nRendered)
                    {
                        int nChannelLength = Bass.BASS_ChannelGetData(resampleSplitStreams[i], buffCh, nLen);
                        if (nChannelLength <= 0)
                            break;

                        processedBytes += nChannelLength;

                        // Jump Point optimize next band
                        for (int framesRead = 0; framesRead < nChannelLength / 2; framesRead += resPerPoint)
                        {
                            if (resPerPoint == 1)
                            {
                                if (2 * (nPoints + framesRead) + 1 < nRendered * 2)
                                {
                                    if (buffCh[framesRead] > 0)
                                    {
                                        waveformCompressedPoints[i][2 * (nPoints + framesRead) + 0] = buffCh[framesRead];
                                        waveformCompressedPoints[i][2 * (nPoints + framesRead) + 1] = 0;
                                    }
                                    else
                                    {
                                        waveformCompressedPoints[i][2 * (nPoints + framesRead) + 0] = 0;
                                        waveformCompressedPoints[i][2 * (nPoints + framesRead) + 1] = buffCh[framesRead];
                                    }
                                }
                            }
                            else
                            {
                                short max = 0;
                                short min = 0;
                                int achannelLength = buffCh.Length;
                                for (int j = 0; j < resPerPoint; j++)
                                {
                                    int idx = framesRead + j;
                                    if (idx >= achannelLength)
                                        break;
                                    if (buffCh[idx] > max) max = buffCh[idx];
                                    if (buffCh[idx] < min) min = buffCh[idx];
                                }
                                if ((2 * nPoints + 2 * framesRead / resPerPoint) + 1 < 2 * nRendered)
                                {
                                    waveformCompressedPoints[i][2 * nPoints + 2 * framesRead / resPerPoint + 0] = max;
                                    waveformCompressedPoints[i][2 * nPoints + 2 * framesRead / resPerPoint + 1] = min;
                                }
                            }
                        }//for
                        nPoints += (nChannelLength / 2 + resPerPoint - 1) / resPerPoint;

                        if (this.waveformBuildWorker.CancellationPending)
                        {
                            this.IsBuiltResult = MainWindowViewModel.BuildResult.Cancelled;
                            e.Cancel = true;
                            goto finish;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Information, "BuildSplitWaveform: Reading Stream Error " + ex.ToString());
            }

            int tms = 0;
            if (waveformCompressedPoints == null || waveformCompressedPoints.Length == 0)
            {
                Utils.LogWrite(LogEventType.Error, "BuildSplitWaveform: waveformCompressedPoints is null or empty");
                this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                goto finish;
            }

            if (chans <= 0 || chans > waveformCompressedPoints.Length)
            {
                Utils.LogWrite(LogEventType.Error, $"BuildSplitWaveform: Invalid channel count: {chans}");
                chans = Math.Min(waveformCompressedPoints.Length, Math.Max(1, chans));
            }

            for (int i = 0; i < chans; i++)
            {
                if (i >= waveformCompressedPoints.Length || waveformCompressedPoints[i] == null)
                {
                    Utils.LogWrite(LogEventType.Error, $"BuildSplitWaveform: waveformCompressedPoints[{i}] is null or index out of bounds");
                    this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                    goto finish;
                }
                
                try
                {
                    long power = Un4seen.Bass.Utils.GetLevel2(waveformCompressedPoints[i], 1, 0, waveformCompressedPoints[i].Count());
                    int nscale = (short)Un4seen.Bass.Utils.HighWord32(Un4seen.Bass.Utils.HighWord(power)) - (short)Un4seen.Bass.Utils.LowWord32(Un4seen.Bass.Utils.HighWord(power));
                    tms = tms > nscale ? tms : nscale;
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"BuildSplitWaveform: Exception processing level for channel {i}: {ex.Message}");
                }
            }

            if (tscales == null || tscales.Length < chans)
            {
                Utils.LogWrite(LogEventType.Error, "BuildSplitWaveform: tscales array is null or too small");
                try
                {
                    tscales = new double[Math.Max(1, chans)];
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"BuildSplitWaveform: Failed to create tscales array: {ex.Message}");
                    this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                    goto finish;
                }
            }

            if (chans <= 0 || chans > tscales.Length)
            {
                Utils.LogWrite(LogEventType.Error, $"BuildSplitWaveform: Invalid channel count for tscales: {chans}");
                chans = Math.Min(tscales.Length, Math.Max(1, chans));
            }

            try
            {
                for (int i = 0; i < chans; i++)
                {
                    tscales[i] = tms;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"BuildSplitWaveform: Exception setting tscales: {ex.Message}");
                this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                goto finish;
            }

            #region Alloc Temp - Not Released To Class
            MyWaveForm mObj = new MyWaveForm();
            // Named after the split set's path from the build parameters, not after a part file.
            mObj.FileName = parms.SplitParams.PathSplit;
            mObj.FramesToRender = ncount;
            mObj.ChannelNumber = chans;
            mObj.TotalSampleCount = splitSampleCount;
            mObj.Wave = waveformCompressedPoints;
            mObj.Scales = tscales;
            mObj.HeightScale = 1f;
            if (waveformCompressedPoints != null && waveformCompressedPoints.Length > 0 && waveformCompressedPoints[0] != null)
            {
                mObj.CompressedPointCount = (int)(waveformCompressedPoints[0].Count() / 2);
            }
            else
            {
                Utils.LogWrite(LogEventType.Error, "BuildSplitWaveform: waveformCompressedPoints is null or empty");
                this.IsBuiltResult = MainWindowViewModel.BuildResult.Other;
                goto finish;
            }
            mObj.ChannelLength = seconds;
            
            if (streamLength > Math.Pow(10, 8))                   // .04, .06 - 2GB or more
                mObj.FrameResolution = 0.01;                      // seconds per frame
            else
                mObj.FrameResolution = 0.001;                       

            // Same first-part name test as GenerateSplitWaveForm_New.
            string pathBuild = filePath.Substring(filePath.Length - 8);
            String temp = pathBuild.Remove(pathBuild.Length - 3);
            if (temp.ToLower().Contains(".l.") || temp.Contains("_1.") || temp.Contains("_01.") || temp.ToLower().Contains(".a1."))
            {
                markers = MarkerClass.LoadMarkerInfo(filePath);
                mObj.ListMarker = markers;
            }

            mObj.WaveFormSaveToJSONFile(cachePath);

            // Notify overlays that a fresh .wf-cache is available
            Dispatcher.UIThread.InvokeAsync(() =>
                MiniWaveformControl.NotifySplitWaveformCacheSaved(cachePath));

            mObj = null;

            bSuccess = true;
            #endregion

            this.IsBuiltResult = MainWindowViewModel.BuildResult.Completed;

            // Frees each part's decode and mixer handle; unopened slots hold 0 and are skipped.
            finish:
            for (int i = 0; i < chans; i++)
            {
                if (splitStreams[i] != 0)
                    Bass.BASS_StreamFree(splitStreams[i]);

                if (resampleSplitStreams[i] != 0)
                    Bass.BASS_StreamFree(resampleSplitStreams[i]);
            }
            return bSuccess;
        }
    }
}

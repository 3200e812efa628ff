/*
 * Shows a small per-row waveform read from JSON ".wf" cache files, or copied from the shared main
 * waveform, as a filled envelope mirrored around a center line, with a playhead line on top;
 * clicking seeks or selects the row's sound. Four static events (waveform generated, playhead
 * moved, force reload, split cache saved) reach every attached instance, and each handler filters
 * by record id, path or file name. Loading runs once per FilePath, guarded by _loadAttempted and
 * _isLoading, and OnFilePathChanged resets both. Disk reads run on the thread pool, and their
 * results are applied on the UI thread only if FilePath has not changed meanwhile.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input;
using elvezo.Helper;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Globalization;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.Services;
using elvezo.Models;
using Un4seen.Bass;

namespace elvezo.Controls
{
    /// <summary>
    /// Mini waveform display control
    /// Displays cached waveform data as a miniature waveform in tables
    /// </summary>
    public class MiniWaveformControl : Control
    {
        /// <summary>
        /// Reads the main window view model singleton on every call and returns false when none
        /// exists. It gates LoadWaveformDeferred, click handling, and everything Render draws after
        /// the background.
        /// </summary>
        private static bool IsMiniWaveformEnabled
        {
            get
            {
                MainWindowViewModel mainVm = MainWindowViewModel.Instance;
                return mainVm != null && (int)mainVm.Version >= 1;
            }
        }

        /// <summary>
        /// One array per channel, read by DrawWaveform in pairs: entries 2k and 2k+1 give the upper
        /// and lower edge for point k. Render, OnWaveformGenerated and OnSplitWaveformCacheSaved
        /// treat data as present only when this array and its first channel are both non-empty.
        /// </summary>
        private short[][] _waveformData;
        private int _channels = 1;
        private double _duration;
        /// <summary>
        /// _isLoading is true while a thread-pool read is pending. _loadAttempted stays true after
        /// any load path has run, so later deferred calls do nothing. Both are cleared only by
        /// OnFilePathChanged, by a reload request, or by RefreshFromMainWaveform, which clears
        /// _loadAttempted.
        /// </summary>
        private bool _isLoading = false;
        private bool _loadAttempted = false;
        /// <summary>
        /// OnFilePathChanged compares the new path with this so it does not start a second load for
        /// the same path; an empty path sets it to null.
        /// </summary>
        private string _lastFilePath = "";
        private string _cachedWfPath;

        // Playhead
        private double _playheadRatio = -1;

        // render
        private StreamGeometry _cachedGeometry;
        /// <summary>
        /// DrawWaveform reuses the cached geometry until the bounds differ from these stored sizes
        /// by more than 0.5.
        /// </summary>
        private double _cachedGeometryWidth = 0;
        private double _cachedGeometryHeight = 0;

        /// <summary>
        /// Largest absolute value over every channel, used to scale the envelope; 0 means not yet
        /// computed. Every assignment of new data resets it to 0 along with the geometry.
        /// </summary>
        private double _cachedMaxValue = 0;

        // cache
        private Pen _cachedCenterLinePen;
        /// <summary>
        /// Pens are kept between renders and rebuilt only when the bound brush instance is no
        /// longer the one the pen holds.
        /// </summary>
        private Pen _cachedPlayheadPen;
        private Pen _cachedStrokePen;

        /// <summary>
        /// Shared by all instances and used instead of WaveformFill and WaveformStroke when IsSplit
        /// is -2.
        /// </summary>
        private static readonly IBrush _splitFillBrush = new SolidColorBrush(Color.FromArgb(160, 239, 180, 140), 1);
        private static readonly Pen _splitStrokePen = new Pen(new SolidColorBrush(Color.FromArgb(200, 248, 220, 145), 1), 0.5);

        /// <summary>
        /// Created lazily on the first render that needs them and then shared by all instances, so
        /// the culture seen at creation stays in use.
        /// </summary>
        private static FormattedText _splitFileText;
        private static FormattedText _cloudFileText;
        private static FormattedText _cachingDisabledText;

        /// <summary>
        /// The single control that last matched a playhead broadcast, and its record id.
        /// NotifyPlayheadPositionChanged uses them to update that control directly. They are
        /// cleared when the control detaches or a later broadcast does not match it.
        /// </summary>
        private static long? _currentPlayheadRecordId = null;
        private static MiniWaveformControl _currentPlayheadControl = null;

        /// <summary>
        /// Throttle state shared by every instance and every record, not kept per control.
        /// </summary>
        private static double _lastNotifiedPlayheadRatio = -1;
        private static DateTime _lastPlayheadNotifyTime = DateTime.MinValue;
        private const int PlayheadUpdateIntervalMs = 50;
        /// <summary>
        /// Arguments are file path, per-channel data, channel count and duration. Raised only
        /// through NotifyWaveformGenerated.
        /// </summary>
        public static event Action<string, short[][], int, double> WaveformGenerated;

        /// <summary>
        /// Arguments are file path, record id, position ratio and a playing flag. Raised by
        /// NotifyPlayheadPositionChanged when the fast path does not apply.
        /// </summary>
        public static event Action<string, long?, double, bool> PlayheadPositionChanged;

        public static readonly StyledProperty<IBrush> WaveformFillProperty =
            AvaloniaProperty.Register<MiniWaveformControl, IBrush>(
                nameof(WaveformFill),
                defaultValue: new SolidColorBrush(Color.FromArgb(180, 100, 180, 255)));

        public static readonly StyledProperty<IBrush> WaveformStrokeProperty =
            AvaloniaProperty.Register<MiniWaveformControl, IBrush>(
                nameof(WaveformStroke),
                defaultValue: new SolidColorBrush(Color.FromArgb(220, 120, 200, 255)));

        public static readonly StyledProperty<IBrush> BackgroundFillProperty =
            AvaloniaProperty.Register<MiniWaveformControl, IBrush>(
                nameof(BackgroundFill),
                defaultValue: new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)));

        public static readonly StyledProperty<IBrush> CenterLineStrokeProperty =
            AvaloniaProperty.Register<MiniWaveformControl, IBrush>(
                nameof(CenterLineStroke),
                defaultValue: new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)));

        /// <summary>
        /// Play head color (white)
        /// </summary>
        public static readonly StyledProperty<IBrush> PlayheadStrokeProperty =
            AvaloniaProperty.Register<MiniWaveformControl, IBrush>(
                nameof(PlayheadStroke),
                defaultValue: new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)));

        /// <summary>
        /// Key for matching notifications and for building the sibling "_wfCache" path. For split
        /// rows it is used as the directory that holds "_wfCache".
        /// </summary>
        public static readonly StyledProperty<string> FilePathProperty =
            AvaloniaProperty.Register<MiniWaveformControl, string>(nameof(FilePath));

        /// <summary>
        /// Fallback duration whenever loaded data reports a length of zero or less.
        /// </summary>
        public static readonly StyledProperty<double?> FileLengthProperty =
            AvaloniaProperty.Register<MiniWaveformControl, double?>(nameof(FileLength));

        public static readonly StyledProperty<long?> FileChannelsProperty =
            AvaloniaProperty.Register<MiniWaveformControl, long?>(nameof(FileChannels));

        /// <summary>
        /// Any nonzero value switches the control to file-name-based matching and cache lookup. It
        /// also turns off playhead display and click seeking.
        /// </summary>
        public static readonly StyledProperty<int> CloudPackTypeProperty =
            AvaloniaProperty.Register<MiniWaveformControl, int>(nameof(CloudPackType));

        /// <summary>
        /// Name used for cloud and split cache lookups. Cloud lookups drop its extension; split
        /// lookups keep it.
        /// </summary>
        public static readonly StyledProperty<string> FileNameProperty =
            AvaloniaProperty.Register<MiniWaveformControl, string>(nameof(FileName));

        /// <summary>
        /// Directory searched first for a cloud row's ".wf" file before the recursive search.
        /// </summary>
        public static readonly StyledProperty<string> WfCachePathProperty =
            AvaloniaProperty.Register<MiniWaveformControl, string>(nameof(WfCachePath));

        /// <summary>
        /// When both this and the broadcast carry a record id, playhead matching compares ids and
        /// ignores paths.
        /// </summary>
        public static readonly StyledProperty<long?> RecordIdProperty =
            AvaloniaProperty.Register<MiniWaveformControl, long?>(nameof(RecordId));

        /// <summary>
        /// The value -2 selects split mode: split cache path, split brushes and the "split file"
        /// text.
        /// </summary>
        public static readonly StyledProperty<long?> IsSplitProperty =
            AvaloniaProperty.Register<MiniWaveformControl, long?>(nameof(IsSplit));

        #region Properties

        public IBrush WaveformFill
        {
            get => GetValue(WaveformFillProperty);
            set => SetValue(WaveformFillProperty, value);
        }

        public IBrush WaveformStroke
        {
            get => GetValue(WaveformStrokeProperty);
            set => SetValue(WaveformStrokeProperty, value);
        }

        public IBrush BackgroundFill
        {
            get => GetValue(BackgroundFillProperty);
            set => SetValue(BackgroundFillProperty, value);
        }


        public IBrush CenterLineStroke
        {
            get => GetValue(CenterLineStrokeProperty);
            set => SetValue(CenterLineStrokeProperty, value);
        }

        public IBrush PlayheadStroke
        {
            get => GetValue(PlayheadStrokeProperty);
            set => SetValue(PlayheadStrokeProperty, value);
        }

        public string FilePath
        {
            get => GetValue(FilePathProperty);
            set => SetValue(FilePathProperty, value);
        }

        public double? FileLength
        {
            get => GetValue(FileLengthProperty);
            set => SetValue(FileLengthProperty, value);
        }

        public long? FileChannels
        {
            get => GetValue(FileChannelsProperty);
            set => SetValue(FileChannelsProperty, value);
        }

        public int CloudPackType
        {
            get => GetValue(CloudPackTypeProperty);
            set => SetValue(CloudPackTypeProperty, value);
        }

        public string FileName
        {
            get => GetValue(FileNameProperty);
            set => SetValue(FileNameProperty, value);
        }

        public string WfCachePath
        {
            get => GetValue(WfCachePathProperty);
            set => SetValue(WfCachePathProperty, value);
        }

        public long? RecordId
        {
            get => GetValue(RecordIdProperty);
            set => SetValue(RecordIdProperty, value);
        }

        public long? IsSplit
        {
            get => GetValue(IsSplitProperty);
            set => SetValue(IsSplitProperty, value);
        }

        #endregion

        /// <summary>
        /// Registers the four brushes that trigger a redraw when changed, and routes every FilePath
        /// change on any instance to that instance's OnFilePathChanged.
        /// </summary>
        static MiniWaveformControl()
        {
            AffectsRender<MiniWaveformControl>(
                WaveformFillProperty, WaveformStrokeProperty, BackgroundFillProperty,
                CenterLineStrokeProperty);

            FilePathProperty.Changed.AddClassHandler<MiniWaveformControl>(
                (control, e) => control.OnFilePathChanged());
        }

        /// <summary>
        /// Clipping keeps the envelope and playhead inside the cell; the cross cursor marks the
        /// area as clickable for seeking.
        /// </summary>
        public MiniWaveformControl()
        {
            ClipToBounds = true;
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Cross);
        }

        /// <summary>
        /// A missing ResultsViewModel counts as visible, so controls still load and draw before
        /// that singleton exists.
        /// </summary>
        private static bool IsWaveformColumnVisible()
        {
            ResultsViewModel vm = ResultsViewModel.Instance;
            return vm?.IsMiniWaveformColumnVisible ?? true;
        }

        /// <summary>
        /// Size changes only invalidate; DrawWaveform decides from the stored width and height
        /// whether the geometry must be rebuilt.
        /// </summary>
        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            InvalidateVisual();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // While the column is hidden the control never subscribes, so it receives no
            // broadcasts for its whole attached lifetime, even if the column is shown later.
            if (!IsWaveformColumnVisible())
            {
                return;
            }

            WaveformGenerated += OnWaveformGenerated;
            PlayheadPositionChanged += OnPlayheadPositionChanged;
            ForceReloadRequested += OnForceReloadRequested;
            SplitWaveformCacheSaved += OnSplitWaveformCacheSaved;

            // The load is posted at Background priority rather than run here, so it runs after
            // higher-priority dispatcher work. LoadWaveformDeferred then checks IsVisible and
            // VisualRoot itself.
            if (!string.IsNullOrEmpty(FilePath))
            {
                Dispatcher.UIThread.Post(() => LoadWaveformDeferred(), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Static events keep every subscribed instance reachable, so each handler added on attach
        /// is removed here. Releasing playhead ownership stops the fast path from targeting a
        /// detached control.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            WaveformGenerated -= OnWaveformGenerated;
            PlayheadPositionChanged -= OnPlayheadPositionChanged;
            ForceReloadRequested -= OnForceReloadRequested;
            SplitWaveformCacheSaved -= OnSplitWaveformCacheSaved;
            if (_currentPlayheadControl == this)
            {
                _currentPlayheadControl = null;
                _currentPlayheadRecordId = null;
            }
        }

        /// <summary>
        /// Receives broadcast playhead updates and keeps only the matching row's playhead visible.
        /// Cloud rows ignore them entirely.
        /// </summary>
        private void OnPlayheadPositionChanged(string filePath, long? recordId, double positionRatio, bool isPlaying)
        {
            if (!IsWaveformColumnVisible())
            {
                return;
            }

            if (CloudPackType != 0) return;

            // Ids win when both sides have one. Example: broadcast id 7 and RecordId 7 match even
            // if the paths differ. With either id missing, the paths are compared
            // case-insensitively, and an empty FilePath never matches.
            bool isMatch = (recordId.HasValue && RecordId.HasValue) 
                ? recordId.Value == RecordId.Value
                : !string.IsNullOrEmpty(FilePath) && string.Equals(filePath, FilePath, StringComparison.OrdinalIgnoreCase);

            if (!isMatch)
            {
                // A non-matching control that still shows a playhead hides it and gives up
                // ownership, so only one row shows a playhead after a broadcast.
                if (_playheadRatio >= 0)
                {
                    _playheadRatio = -1;
                    if (_currentPlayheadControl == this)
                    {
                        _currentPlayheadControl = null;
                        _currentPlayheadRecordId = null;
                    }
                    Dispatcher.UIThread.InvokeAsync(() => InvalidateVisual());
                }
                return;
            }

            // The matching control becomes the fast-path target for the following updates of the
            // same record.
            _currentPlayheadControl = this;
            _currentPlayheadRecordId = recordId;

            // Not playing maps to -1, which hides the line. A redraw happens only for a move over
            // 0.005 or for hiding. Example: 0.400 to 0.404 is skipped, 0.400 to 0.406 redraws, and
            // -1 to 0.0 redraws because the difference is 1.
            double newRatio = isPlaying ? Math.Clamp(positionRatio, 0, 1) : -1;
            if (Math.Abs(newRatio - _playheadRatio) > 0.005 || (newRatio < 0 && _playheadRatio >= 0))
            {
                _playheadRatio = newRatio;
                Dispatcher.UIThread.InvokeAsync(() => InvalidateVisual());
            }
        }

        /// <summary>
        /// Entry point for playback position updates. Calls return at once while the column is
        /// hidden.
        /// </summary>
        public static void NotifyPlayheadPositionChanged(string filePath, long? recordId, double positionRatio, bool isPlaying)
        {
            if (!IsWaveformColumnVisible())
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            // Throttle shared by all controls: a playing call is dropped only when it comes within
            // 50 ms of the last one and the ratio moved less than 0.01. Example: 0.300 then 0.305
            // after 20 ms is dropped, while 0.312 passes.
            if (isPlaying && (now - _lastPlayheadNotifyTime).TotalMilliseconds < PlayheadUpdateIntervalMs &&
                Math.Abs(positionRatio - _lastNotifiedPlayheadRatio) < 0.01)
            {
                return;
            }
            // Every call that passes, including pause and stop calls, moves the throttle window
            // and the reference ratio.
            _lastPlayheadNotifyTime = now;
            _lastNotifiedPlayheadRatio = positionRatio;

            // Fast path: while the same record keeps playing, only the control that already shows
            // the playhead is updated, with no broadcast. A null record id never takes this path.
            // Any other change goes to every control so that stale playheads clear.
            if (_currentPlayheadControl != null && recordId.HasValue &&
                _currentPlayheadRecordId == recordId && isPlaying)
            {
                _currentPlayheadControl.UpdatePlayheadDirect(positionRatio, isPlaying);
                return;
            }

            // The broadcast reaches every subscribed control, and each one runs its own id or path
            // match.
            PlayheadPositionChanged?.Invoke(filePath, recordId, positionRatio, isPlaying);
        }

        /// <summary>
        /// Applies the same clamp and 0.005 redraw rule as OnPlayheadPositionChanged but skips
        /// matching, because the caller has already established ownership.
        /// </summary>
        private void UpdatePlayheadDirect(double positionRatio, bool isPlaying)
        {
            double newRatio = isPlaying ? Math.Clamp(positionRatio, 0, 1) : -1;
            if (Math.Abs(newRatio - _playheadRatio) > 0.005 || (newRatio < 0 && _playheadRatio >= 0))
            {
                _playheadRatio = newRatio;
                Dispatcher.UIThread.InvokeAsync(() => InvalidateVisual());
            }
        }
        /// <summary>
        /// Takes freshly generated data for this row if it has none yet; once a control holds data,
        /// later notifications are ignored.
        /// </summary>
        private void OnWaveformGenerated(string filePath, short[][] waveData, int channels, double duration)
        {
            if (!IsWaveformColumnVisible())
            {
                return;
            }

            if (_waveformData != null && _waveformData.Length > 0 && _waveformData[0] != null && _waveformData[0].Length > 0)
                return;

            if (string.IsNullOrEmpty(FilePath) || string.IsNullOrEmpty(filePath))
                return;

            // Full paths are compared first. Cloud rows then fall back to bare file names, and
            // finally to FileName without extension against the notified name without extension.
            // Example: cloud FilePath ".../packs/Kick.wav" matches a notification for
            // ".../tmp/Kick.wav" on the file-name step.
            bool filePathMatches = string.Equals(filePath, FilePath, StringComparison.OrdinalIgnoreCase);
            
            if (!filePathMatches && CloudPackType != 0)
            {
                string currentFileName = Path.GetFileName(FilePath);
                string notifiedFileName = Path.GetFileName(filePath);
                filePathMatches = string.Equals(currentFileName, notifiedFileName, StringComparison.OrdinalIgnoreCase);
            }
            
                if (!filePathMatches && CloudPackType != 0 && !string.IsNullOrEmpty(FileName))
                {
                    string currentNameWithoutExt = Path.GetFileNameWithoutExtension(FileName);
                    string notifiedNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
                    filePathMatches = string.Equals(currentNameWithoutExt, notifiedNameWithoutExt, StringComparison.OrdinalIgnoreCase);
                }
            if (!filePathMatches)
                return;

            // The data check is repeated on the UI thread because another load may have filled the
            // control between the first check and this callback.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_waveformData != null && _waveformData.Length > 0 && _waveformData[0] != null && _waveformData[0].Length > 0)
                    return;

                if (waveData != null && waveData.Length > 0)
                {
                    // The notified array is stored as given, not copied. _loadAttempted is set so
                    // a later deferred load does not read the disk cache over it.
                    _waveformData = waveData;
                    _channels = channels;
                    _duration = duration > 0 ? duration : FileLength ?? 0;
                    _cachedGeometry = null;
                    _cachedMaxValue = 0;
                    _loadAttempted = true;
                    _isLoading = false;
                    InvalidateVisual();
                }
            });
        }

        /// <summary>
        /// Broadcasts to every subscribed control; each one decides in OnWaveformGenerated whether
        /// the path belongs to it.
        /// </summary>
        public static void NotifyWaveformGenerated(string filePath, short[][] waveData, int channels, double duration)
        {
            WaveformGenerated?.Invoke(filePath, waveData, channels, duration);
        }

        // For Split Samples: Notify all MiniWaveformControl when split waveform cache is saved
        private static event Action<string> SplitWaveformCacheSaved;

        /// <summary>
        /// Raised after a split waveform cache file is written. Only split rows whose computed
        /// cache path equals this path reload.
        /// </summary>
        public static void NotifySplitWaveformCacheSaved(string splitCachePath)
        {
            SplitWaveformCacheSaved?.Invoke(splitCachePath);
        }

        /// <summary>
        /// Reloads a split row without data when the saved path equals GetSplitWaveformCachePath,
        /// compared case-insensitively. Any other saved path is ignored.
        /// </summary>
        private void OnSplitWaveformCacheSaved(string splitCachePath)
        {
            // Check column visibility
            if (!IsWaveformColumnVisible())
                return;

            if (!IsSplit.HasValue || IsSplit.Value != -2)
                return;

            // If waveform data already exists (notified from memory), skip
            if (_waveformData != null && _waveformData.Length > 0 && _waveformData[0] != null && _waveformData[0].Length > 0)
                return;

            // Check if the cache path matches this control's expected cache path
            string expectedCachePath = GetSplitWaveformCachePath();
            if (string.IsNullOrEmpty(expectedCachePath))
                return;

            if (!string.Equals(splitCachePath, expectedCachePath, StringComparison.OrdinalIgnoreCase))
                return;

            // Load from the saved cache file
            LoadWaveformFromCacheAsync(splitCachePath);
        }

        /// <summary>
        /// Runs for every FilePath change. State is cleared first, before the empty and same-path
        /// checks, so any earlier drawing and playhead disappear even when no new load starts.
        /// </summary>
        private void OnFilePathChanged()
        {
            if (!IsWaveformColumnVisible())
            {
                return;
            }

            string newPath = FilePath;

            _waveformData = null;
            _cachedWfPath = null;
            _loadAttempted = false;
            _isLoading = false;
            _playheadRatio = -1;
            _cachedGeometry = null;
            _cachedMaxValue = 0;

            InvalidateVisual();

            if (string.IsNullOrEmpty(newPath))
            {
                _lastFilePath = null;
                return;
            }

            if (newPath == _lastFilePath)
                return;

            _lastFilePath = newPath;
            // Duration and channel count are seeded from the bound properties; loaded data
            // replaces them later.
            _duration = FileLength ?? 0;
            _channels = (int)(FileChannels ?? 1);

            // A control that is not yet visible or attached does not load here;
            // OnAttachedToVisualTree posts the load once it is attached.
            if (IsVisible && VisualRoot != null)
            {
                Dispatcher.UIThread.Post(() => LoadWaveformDeferred(), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Picks the load path for the row. Split rows use the split cache. Cloud rows with a
        /// FileName search by file name. Cloud rows without one are only marked attempted, so
        /// Render shows "cloud file". All other rows use the local sibling cache.
        /// </summary>
        private void LoadWaveformDeferred()
        {
            if (!IsMiniWaveformEnabled)
            {
                return;
            }

            if (!IsVisible || VisualRoot == null || _isLoading || _loadAttempted)
                return;

            if (string.IsNullOrEmpty(FilePath))
                return;

            if (IsSplit.HasValue && IsSplit.Value == -2)
            {
                LoadSplitWaveformDataAsync();
                return;
            }

            bool isCloudPack = this.CloudPackType != 0;
            string fileName = this.FileName;

            if (isCloudPack && !string.IsNullOrEmpty(fileName))
            {
                TryLoadCloudPackWaveformByFilename();
                return;
            }

            if (isCloudPack)
            {
                _loadAttempted = true;
                InvalidateVisual();
                return;
            }

            LoadWaveformDataAsync();
        }

        /// <summary>
        /// Loads a local row from its sibling "_wfCache" file. When that file is missing it falls
        /// back at once to the main waveform.
        /// </summary>
        private void LoadWaveformDataAsync()
        {
            if (!IsWaveformColumnVisible())
            {
                return;
            }

            if (_loadAttempted || _isLoading || string.IsNullOrEmpty(FilePath))
                return;

            // Set before any work, so a failed read is not retried until the path changes or a
            // reload request arrives.
            _loadAttempted = true;

            string cachePath = GetWaveformCachePath(FilePath);
            _cachedWfPath = cachePath;

            if (string.IsNullOrEmpty(cachePath) || !File.Exists(cachePath))
            {
                // Runs synchronously on the calling thread. When it finds nothing, the redraw lets
                // Render show the center line or the "caching disabled" text.
                TryLoadFromMainWaveform();
                if (_waveformData == null)
                    InvalidateVisual();
                return;
            }

            _isLoading = true;
            // The path at the start is captured so the UI-thread callback can discard a result
            // when the row has since been bound to another file.
            string loadPath = FilePath;

            Task.Run(() =>
            {
                try
                {
                    var wfData = LoadWaveformFromCache(cachePath);
                    if (wfData != null)
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (!string.Equals(FilePath, loadPath, StringComparison.Ordinal))
                                return;
                            _waveformData = wfData.Wave;
                            _channels = wfData.ChannelNumber;
                            _duration = wfData.ChannelLength > 0 ? wfData.ChannelLength : (FileLength ?? 0);
                            _cachedGeometry = null;
                            _cachedMaxValue = 0;
                            _isLoading = false;
                            InvalidateVisual();
                        });
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"MiniWaveformControl: Error loading waveform - {ex.Message}");
                }

                // Reached when the cache deserialized to null or threw. _isLoading is cleared, but
                // _loadAttempted stays true.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _isLoading = false;
                });
            });
        }

        /// <summary>
        /// Copies the data of the shared main waveform when its file name matches this row's,
        /// comparing names only, case-insensitively, and ignoring directories. Example:
        /// ".../x/Snare.wav" matches ".../y/snare.WAV".
        /// </summary>
        private void TryLoadFromMainWaveform()
        {
            try
            {
                var waveForm = MyWaveForm.Instance;
                if (waveForm?.Wave == null || waveForm.Wave.Length == 0)
                    return;

                var fileName = waveForm.FileName;
                if (string.IsNullOrEmpty(fileName))
                    return;

                string currentFileName = Path.GetFileName(FilePath);
                string waveFormFileName = Path.GetFileName(fileName);

                if (string.Equals(currentFileName, waveFormFileName, StringComparison.OrdinalIgnoreCase))
                {
                    // Each channel array is copied, so later changes to the main waveform's
                    // buffers do not alter this row. A null channel stays null in the copy.
                    var darlasteWave = new short[waveForm.Wave.Length][];
                    for (int i = 0; i < waveForm.Wave.Length; i++)
                    {
                        if (waveForm.Wave[i] != null)
                        {
                            darlasteWave[i] = new short[waveForm.Wave[i].Length];
                            Array.Copy(waveForm.Wave[i], darlasteWave[i], waveForm.Wave[i].Length);
                        }
                    }

                    _waveformData = darlasteWave;
                    _channels = waveForm.ChannelNumber;
                    _duration = waveForm.ChannelLength > 0 ? waveForm.ChannelLength : (FileLength ?? 0);
                    _cachedGeometry = null;
                    _cachedMaxValue = 0;
                    InvalidateVisual();
                }
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"MiniWaveformControl: TryLoadFromMainWaveform error - {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing while data is present. Otherwise it clears _loadAttempted and tries the
        /// main waveform again synchronously.
        /// </summary>
        public void RefreshFromMainWaveform()
        {
            if (_waveformData != null && _waveformData.Length > 0)
                return;
            
            _loadAttempted = false;
            TryLoadFromMainWaveform();
        }

        /// <summary>
        /// Arguments are file path, optional cache path and a force flag. The two NotifyForceReload
        /// overloads below differ only in the last two.
        /// </summary>
        private static event Action<string, string, bool> ForceReloadRequested;

        /// <summary>
        /// Forced form: a matching control drops its data and reloads from the main waveform only,
        /// even if it already shows a waveform.
        /// </summary>
        public static void NotifyForceReload(string filePath)
        {
            ForceReloadRequested?.Invoke(filePath, null, true);
        }

        /// <summary>
        /// Unforced form: only a matching control without data reloads, preferring the given cache
        /// file when it exists.
        /// </summary>
        public static void NotifyForceReload(string filePath, string cachePath)
        {
            ForceReloadRequested?.Invoke(filePath, cachePath, false);
        }

        /// <summary>
        /// Handles reload requests. Matching follows OnWaveformGenerated, and cloud rows add one
        /// more step that compares FileName without extension with the cache file's name without
        /// extension. Example: FileName "Pad.wav" and cache ".../_wfCache/Pad.wf" both give "Pad".
        /// </summary>
        private void OnForceReloadRequested(string filePath, string cachePath, bool forceReload)
        {
            if (!IsWaveformColumnVisible())
            {
                return;
            }

            if (string.IsNullOrEmpty(FilePath) || string.IsNullOrEmpty(filePath))
                return;

            bool pathMatches = string.Equals(filePath, FilePath, StringComparison.OrdinalIgnoreCase);

            if (!pathMatches && CloudPackType != 0)
            {
                string currentFileName = Path.GetFileName(FilePath ?? "");
                string notifiedFileName = Path.GetFileName(filePath ?? "");
                pathMatches = string.Equals(currentFileName, notifiedFileName, StringComparison.OrdinalIgnoreCase);
            }
            
            if (!pathMatches && CloudPackType != 0)
            {
                string fileName = FileName;
                if (!string.IsNullOrEmpty(fileName))
                {
                    string currentNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                    string notifiedNameWithoutExt = Path.GetFileNameWithoutExtension(Path.GetFileName(filePath));
                    pathMatches = string.Equals(currentNameWithoutExt, notifiedNameWithoutExt, StringComparison.OrdinalIgnoreCase);
                }
                
                if (!pathMatches && !string.IsNullOrEmpty(cachePath))
                {
                    string cacheFileName = Path.GetFileNameWithoutExtension(cachePath);
                    if (!string.IsNullOrEmpty(FileName))
                    {
                        pathMatches = string.Equals(Path.GetFileNameWithoutExtension(FileName), cacheFileName, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }

            if (!pathMatches)
                return;

            // Unforced requests leave a control that already has data untouched.
            if (!forceReload && _waveformData != null && _waveformData.Length > 0)
            {
                return;
            }

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (forceReload)
                {
                    _waveformData = null;
                    _cachedWfPath = null;
                    _loadAttempted = false;
                    _isLoading = false;
                    TryLoadFromMainWaveform();
                    // _loadAttempted is set after the main-waveform attempt, so a pending deferred
                    // load cannot then read the disk cache for this row.
                    _loadAttempted = true;
                    InvalidateVisual();
                }
                else
                {
                    // Flags are cleared first so that LoadWaveformDataAsync or
                    // LoadWaveformFromCacheAsync do not return early.
                    _loadAttempted = false;
                    _isLoading = false;
                    
                    if (!string.IsNullOrEmpty(cachePath) && File.Exists(cachePath))
                    {
                        _cachedWfPath = cachePath;
                        LoadWaveformFromCacheAsync(cachePath);
                    }
                    else
                    {
                        _cachedWfPath = null;
                        LoadWaveformDataAsync();
                        
                        // This check runs as soon as LoadWaveformDataAsync returns, so it sees
                        // only data loaded synchronously; a thread-pool read started there has not
                        // finished yet.
                        if (_waveformData == null || _waveformData.Length == 0)
                        {
                            TryLoadFromMainWaveform();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Reads the given cache file on the thread pool. This method does not check _isLoading or
        /// _loadAttempted. _loadAttempted is set only on success, and on failure the main waveform
        /// is tried on the UI thread.
        /// </summary>
        private void LoadWaveformFromCacheAsync(string cachePath)
        {
            _isLoading = true;
            string loadPath = FilePath;

            Task.Run(() =>
            {
                try
                {
                    var wfData = LoadWaveformFromCache(cachePath);
                    if (wfData != null)
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (!string.Equals(FilePath, loadPath, StringComparison.Ordinal))
                                return;
                            _waveformData = wfData.Wave;
                            _channels = wfData.ChannelNumber;
                            _duration = wfData.ChannelLength > 0 ? wfData.ChannelLength : (FileLength ?? 0);
                            _cachedGeometry = null;
                            _cachedMaxValue = 0;
                            _isLoading = false;
                            _loadAttempted = true;
                            InvalidateVisual();
                        });
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"MiniWaveformControl: Error loading from cache - {ex.Message}");
                }

                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _isLoading = false;
                    TryLoadFromMainWaveform();
                });
            });
        }

        /// <summary>
        /// Finds a cloud row's cache as FileName without extension plus ".wf". WfCachePath is
        /// checked directly first. Then every "_wfCache" directory under the app's CPM local path
        /// is searched recursively, and the first existing file wins.
        /// </summary>
        private void TryLoadCloudPackWaveformByFilename()
        {
            string fileName = this.FileName;
            if (string.IsNullOrEmpty(fileName))
            {
                _loadAttempted = true;
                InvalidateVisual();
                return;
            }

            string wfFileName = Path.GetFileNameWithoutExtension(fileName) + ".wf";

            string wfCachePath = this.WfCachePath;
            string wfFilePath = null;

            if (!string.IsNullOrEmpty(wfCachePath))
            {
                string directPath = Path.Combine(wfCachePath, wfFileName);
                if (File.Exists(directPath))
                {
                    wfFilePath = directPath;
                }
            }

            if (wfFilePath == null)
            {
                string cpmLocalPath = Utils.GetAppCPMLocalPath();
                if (!string.IsNullOrEmpty(cpmLocalPath) && Directory.Exists(cpmLocalPath))
                {
                    try
                    {
                        var wfCacheDirs = Directory.GetDirectories(cpmLocalPath, "_wfCache", SearchOption.AllDirectories);
                        foreach (string wfCacheDir in wfCacheDirs)
                        {
                            string testPath = Path.Combine(wfCacheDir, wfFileName);
                            if (File.Exists(testPath))
                            {
                                wfFilePath = testPath;
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }

            // With no file found, the row is marked attempted and redrawn, so Render shows "cloud
            // file".
            if (string.IsNullOrEmpty(wfFilePath))
            {
                _loadAttempted = true;
                InvalidateVisual();
                return;
            }

            _isLoading = true;
            _loadAttempted = true;
            string loadPath = FilePath;

            Task.Run(() =>
            {
                try
                {
                    _cachedWfPath = wfFilePath;
                    var wfData = LoadWaveformFromCache(wfFilePath);
                    // Unlike the other loaders, data without wave entries counts as a failure
                    // here.
                    if (wfData != null && wfData.Wave != null && wfData.Wave.Length > 0)
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (!string.Equals(FilePath, loadPath, StringComparison.Ordinal))
                                return;
                            _waveformData = wfData.Wave;
                            _channels = wfData.ChannelNumber;
                            _duration = wfData.ChannelLength > 0 ? wfData.ChannelLength : (FileLength ?? 0);
                            _cachedGeometry = null;
                            _cachedMaxValue = 0;
                            _isLoading = false;
                            InvalidateVisual();
                        });
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"MiniWaveformControl: Error loading CloudPack waveform - {ex.Message}");
                }

                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _isLoading = false;
                });
            });
        }

        /// <summary>
        /// Reads the whole file and deserializes it as JSON into MiniWaveformData. A missing,
        /// unreadable or malformed file gives null, and read and parse errors are logged. Called
        /// from thread-pool tasks.
        /// </summary>
        private MiniWaveformData LoadWaveformFromCache(string cachePath)
        {
            try
            {
                if (!File.Exists(cachePath))
                    return null;

                string jsonContent = File.ReadAllText(cachePath);
                return JsonConvert.DeserializeObject<MiniWaveformData>(jsonContent);
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite($"MiniWaveformControl: Failed to load cache - {ex.Message}");
                return null;
            }
        }

        private string GetWaveformCachePath(string filePath)
        {
            try
            {
                // Paths starting with "http" give an empty string, which callers treat as no
                // cache.
                if (string.IsNullOrEmpty(filePath) || filePath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    return "";

                // Builds the cache path in a "_wfCache" folder next to the audio file. Example:
                // "C:\Lib\Drums\Kick 01.wav" gives "C:\Lib\Drums\_wfCache\Kick 01.wf".
                string directory = Path.GetDirectoryName(filePath) ?? "";
                string nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
                return Path.Combine(directory, "_wfCache", nameWithoutExt + ".wf");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Calculate the Split waveform cache path based on current state
        /// </summary>
        private string GetSplitWaveformCachePath()
        {
            try
            {
                // For split rows FilePath is the folder and FileName keeps its extension. Example:
                // "D:\Packs\Loop" and "Loop A.wav" give "D:\Packs\Loop\_wfCache\Loop
                // A.wav_Split.wf".
                string cpmPath = FilePath ?? "";
                string sampleName = FileName ?? "";
                if (string.IsNullOrEmpty(cpmPath) || string.IsNullOrEmpty(sampleName))
                    return "";

                return Path.Combine(cpmPath, "_wfCache", sampleName + "_Split.wf");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Asynchronously loads Split type waveform data (sampleName + "_Split.wf")
        /// </summary>
        private void LoadSplitWaveformDataAsync()
        {
            if (!IsWaveformColumnVisible())
            {
                return;
            }

            // Each split row tries its cache once. Later files arrive through
            // OnSplitWaveformCacheSaved, which loads without checking these flags.
            if (_loadAttempted || _isLoading)
                return;

            _loadAttempted = true;

            string cachePath = GetSplitWaveformCachePath();
            _cachedWfPath = cachePath;

            // A missing split cache only triggers a redraw, which shows the "split file" text.
            if (string.IsNullOrEmpty(cachePath) || !File.Exists(cachePath))
            {
                InvalidateVisual();
                return;
            }

            _isLoading = true;
            string loadPath = FilePath;

            Task.Run(() =>
            {
                try
                {
                    var wfData = LoadWaveformFromCache(cachePath);
                    if (wfData != null)
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (!string.Equals(FilePath, loadPath, StringComparison.Ordinal))
                                return;
                            _waveformData = wfData.Wave;
                            _channels = wfData.ChannelNumber;
                            _duration = wfData.ChannelLength > 0 ? wfData.ChannelLength : (FileLength ?? 0);
                            _cachedGeometry = null;
                            _cachedMaxValue = 0;
                            _isLoading = false;
                            InvalidateVisual();
                        });
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Utils.DeepLogWrite($"MiniWaveformControl: Error loading split waveform - {ex.Message}");
                }

                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _isLoading = false;
                });
            });
        }

        /// <summary>
        /// Drawing order: rounded background, enabled check, then exactly one of waveform, "split
        /// file", "cloud file", "caching disabled" or a bare center line, and finally the playhead
        /// over everything.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            base.Render(context);

            Rect bounds = Bounds;
            // Cells under 5 pixels in either direction draw nothing, not even the background.
            if (bounds.Width < 5 || bounds.Height < 5) return;

            if (BackgroundFill != null)
            {
                context.DrawRectangle(
                    BackgroundFill,
                    null,
                    new Rect(0, 0, bounds.Width, bounds.Height),
                    2, 2);
            }

            if (!IsMiniWaveformEnabled)
            {
                return;
            }

            double midY = bounds.Height / 2;

            // Split Samples (IsSplit == -2): display icons and hide tips
            bool isSplit = IsSplit.HasValue && IsSplit.Value == -2;
            bool isCloudPack = CloudPackType != 0;

            // Loaded data takes precedence over every status text, so a split or cloud row with
            // data shows its waveform.
            if (_waveformData != null && _waveformData.Length > 0 && _waveformData[0] != null && _waveformData[0].Length > 0)
            {
                if (CenterLineStroke != null)
                {
                    // The pen is rebuilt whenever the brush differs from the one it was built with.
                    if (_cachedCenterLinePen == null || _cachedCenterLinePen.Brush != CenterLineStroke)
                        _cachedCenterLinePen = new Pen(CenterLineStroke, 0.5);

                    context.DrawLine(
                        _cachedCenterLinePen,
                        new Point(1, midY),
                        new Point(bounds.Width - 1, midY));
                }

                DrawWaveform(context, bounds);
            }
            else if (isSplit)
            {
                if (_splitFileText == null)
                {
                    _splitFileText = new FormattedText("split file", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface(FontFamily.Default, FontStyle.Italic, FontWeight.Normal), 10,
                        new SolidColorBrush(Color.FromArgb(128, 128, 128, 128)));
                }

                double textX = (bounds.Width - _splitFileText.Width) / 2;
                double textY = (bounds.Height - _splitFileText.Height) / 2;
                context.DrawText(_splitFileText, new Point(textX, textY));
            }
            else if (isCloudPack && _loadAttempted)
            {
                if (_cloudFileText == null)
                {
                    _cloudFileText = new FormattedText("cloud file", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface(FontFamily.Default, FontStyle.Italic, FontWeight.Normal), 10,
                        new SolidColorBrush(Color.FromArgb(128, 128, 128, 128)));
                }

                double textX = (bounds.Width - _cloudFileText.Width) / 2;
                double textY = (bounds.Height - _cloudFileText.Height) / 2;
                context.DrawText(_cloudFileText, new Point(textX, textY));
            }
            else if (_loadAttempted && !elvezoOptions.Instance.WaveformOption.IsUseWaveformCaching)
            {
                if (_cachingDisabledText == null)
                {
                    _cachingDisabledText = new FormattedText("caching disabled", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface(FontFamily.Default, FontStyle.Italic, FontWeight.Normal), 10,
                        new SolidColorBrush(Color.FromArgb(128, 128, 128, 128)));
                }

                double textX = (bounds.Width - _cachingDisabledText.Width) / 2;
                double textY = (bounds.Height - _cachingDisabledText.Height) / 2;
                context.DrawText(_cachingDisabledText, new Point(textX, textY));
            }
            else if (!string.IsNullOrEmpty(FilePath))
            {
                if (CenterLineStroke != null)
                {
                    if (_cachedCenterLinePen == null || _cachedCenterLinePen.Brush != CenterLineStroke)
                        _cachedCenterLinePen = new Pen(CenterLineStroke, 0.5);

                    context.DrawLine(
                        _cachedCenterLinePen,
                        new Point(1, midY),
                        new Point(bounds.Width - 1, midY));
                }
            }

            // The playhead
            if (_playheadRatio >= 0 && _playheadRatio <= 1 && PlayheadStroke != null)
            {
                // The line is placed as a fraction of the full width. Example: ratio 0.25 in a
                // 200-pixel cell draws at x = 50.
                double playheadX = _playheadRatio * bounds.Width;
                if (_cachedPlayheadPen == null || _cachedPlayheadPen.Brush != PlayheadStroke)
                    _cachedPlayheadPen = new Pen(PlayheadStroke, 1.5);

                context.DrawLine(
                    _cachedPlayheadPen,
                    new Point(playheadX, 0),
                    new Point(playheadX, bounds.Height));
            }
        }

        /// <summary>
        /// Draw waveform (multi-channel merged)
        /// Using absolute values to draw symmetrical volume waveforms centered on the center line
        /// </summary>
        private void DrawWaveform(DrawingContext context, Rect bounds)
        {
            // Builds a closed polygon: the upper edge comes from even entries and the lower edge
            // from odd entries, each taking the largest absolute value across channels at that
            // index. The polygon is filled and outlined.
            if (_waveformData == null || _waveformData.Length == 0)
                return;

            // One pixel of margin on each side; the envelope spans x from 1 to width + 1.
            double width = bounds.Width - 2;
            double height = bounds.Height - 2;
            double centerY = bounds.Height / 2;
            double halfHeight = height / 2;

            if (_cachedGeometry == null ||
                Math.Abs(_cachedGeometryWidth - bounds.Width) > 0.5 ||
                Math.Abs(_cachedGeometryHeight - bounds.Height) > 0.5)
            {
                // The first channel's length sets the point count for all channels, since each
                // point uses two entries.
                int samplesPerChannel = _waveformData[0].Length / 2;
                if (samplesPerChannel < 2) return;

                // At most one point per pixel. Example: a 200-pixel cell (width 198) with 1000
                // pairs draws 198 points.
                int drawSamples = Math.Min((int)width, samplesPerChannel);
                if (drawSamples < 2) return;

                if (_cachedMaxValue <= 0)
                {
                    // Computed once per data set over every value of every channel. The floor of 1
                    // keeps the division below from using zero.
                    double maxVal = 1;
                    for (int ch = 0; ch < _waveformData.Length; ch++)
                    {
                        for (int i = 0; i < _waveformData[ch].Length; i++)
                        {
                            double absVal = Math.Abs((int)_waveformData[ch][i]);
                            if (absVal > maxVal) maxVal = absVal;
                        }
                    }
                    _cachedMaxValue = maxVal < 1 ? 1 : maxVal;
                }
                // The 0.9 factor leaves a margin at the top and bottom. Example: cell height 32
                // gives halfHeight 15; with a maximum of 16000 a peak of 16000 reaches 13.5 pixels
                // from the center.
                double scaleFactor = halfHeight / _cachedMaxValue * 0.9;

                _cachedGeometry = new StreamGeometry();
                using (var geoContext = _cachedGeometry.Open())
                {
                    // The figure starts at the left center, runs left to right along the upper
                    // edge, then right to left along the lower edge, and is closed into one filled
                    // shape.
                    geoContext.BeginFigure(new Point(1, centerY), true);

                    for (int s = 0; s < drawSamples; s++)
                    {
                        // Maps point s evenly onto the pairs and takes the even entry. Example: s
                        // = 99 of 198 points over 1000 pairs gives 99/197·999 ≈ 502.03, so pair
                        // 502 and index 1004.
                        int sampleIndex = (int)((double)s / (drawSamples - 1) * (samplesPerChannel - 1)) * 2;
                        // Keeps the even index inside the first channel so the odd partner still
                        // exists.
                        if (sampleIndex >= _waveformData[0].Length - 1)
                            sampleIndex = _waveformData[0].Length - 2;

                        double maxPeak = 0;
                        for (int ch = 0; ch < _waveformData.Length; ch++)
                        {
                            // Channels shorter than the index are skipped rather than read out of
                            // range.
                            if (sampleIndex < _waveformData[ch].Length)
                            {
                                double absVal = Math.Abs((int)_waveformData[ch][sampleIndex]);
                                if (absVal > maxPeak) maxPeak = absVal;
                            }
                        }

                        // Points are spaced width/(drawSamples − 1) apart, so the last one lands
                        // exactly at x = 1 + width.
                        double x = 1 + s * (width / (drawSamples - 1));
                        double y = centerY - maxPeak * scaleFactor;
                        geoContext.LineTo(new Point(x, y));
                    }

                    for (int s = drawSamples - 1; s >= 0; s--)
                    {
                        // The same mapping as the upper edge plus one selects the odd entry. Its
                        // absolute value is drawn below the center, so the two edges need not be
                        // symmetrical.
                        int sampleIndex = (int)((double)s / (drawSamples - 1) * (samplesPerChannel - 1)) * 2 + 1;
                        if (sampleIndex >= _waveformData[0].Length)
                            sampleIndex = _waveformData[0].Length - 1;

                        double maxPeak = 0;
                        for (int ch = 0; ch < _waveformData.Length; ch++)
                        {
                            if (sampleIndex < _waveformData[ch].Length)
                            {
                                double absVal = Math.Abs((int)_waveformData[ch][sampleIndex]);
                                if (absVal > maxPeak) maxPeak = absVal;
                            }
                        }

                        double x = 1 + s * (width / (drawSamples - 1));
                        double y = centerY + maxPeak * scaleFactor;
                        geoContext.LineTo(new Point(x, y));
                    }

                    geoContext.EndFigure(true);
                }

                // Stored so later renders at the same size reuse the geometry without walking the
                // data again.
                _cachedGeometryWidth = bounds.Width;
                _cachedGeometryHeight = bounds.Height;
            }

            if (_cachedGeometry != null)
            {
                // Split rows use the shared split brushes instead of the bound WaveformFill and
                // WaveformStroke.
                bool isSplit = IsSplit.HasValue && IsSplit.Value == -2;
                
                IBrush fillBrush = isSplit ? _splitFillBrush : WaveformFill;
                Pen strokePen;
                
                if (isSplit)
                {
                    strokePen = _splitStrokePen;
                }
                else
                {
                    // Rebuilt whenever WaveformStroke differs from the brush the pen was built with.
                    strokePen = (_cachedStrokePen != null && _cachedStrokePen.Brush == WaveformStroke)
                        ? _cachedStrokePen
                        : (_cachedStrokePen = new Pen(WaveformStroke, 0.5));
                }

                if (fillBrush != null)
                {
                    // Fill and outline are drawn in two calls so either can be missing without
                    // affecting the other.
                    context.DrawGeometry(fillBrush, null, _cachedGeometry);
                }
                if (strokePen != null)
                {
                    context.DrawGeometry(null, strokePen, _cachedGeometry);
                }
            }
        }

        /// <summary>
        /// Click-to-seek. A disabled control or a cloud row leaves the event unhandled so the row
        /// handles it. Otherwise the pointer is captured and the click's x position becomes a ratio
        /// from 0 to 1. Example: x = 60 in a 240-pixel cell gives 0.25.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            if (!IsMiniWaveformEnabled)
            {
                e.Handled = false;
                return;
            }

            ResultsViewModel resultsVm = ResultsViewModel.Instance;
            SoundPlayer soundPlayer = SoundPlayer.Instance;

            // This is a network file. Cannot drag
            if (CloudPackType != 0)
            {
                e.Handled = false;
                return;
            }

            e.Pointer.Capture(this);
            e.Handled = true;

            var position = e.GetPosition(this);
            double ratio = Bounds.Width > 0 ? position.X / Bounds.Width : 0;
            ratio = Math.Clamp(ratio, 0, 1);

            SoundViewModel sound = DataContext as SoundViewModel;
            if (sound == null || resultsVm == null || soundPlayer == null)
                return;

            // Already selected: the sound player seeks now. Not selected: the ratio is stored in
            // dMiniWaveformPendingSeekRatio and the row is selected. In both cases the seek flags
            // are set first.
            if (resultsVm.SelectedSound == sound)
            {
                resultsVm.bMiniWaveformSeekPending = true;
                soundPlayer._ManualSeekActive = true;
                // Stream handle 0 means no stream, so no seek happens. The length comes from BASS
                // in bytes, and the target is that length scaled by the ratio.
                if (soundPlayer.Streams != null && soundPlayer.Streams[0] != 0)
                {
                    long totalLen = Bass.BASS_ChannelGetLength(soundPlayer.Streams[0]);
                    long targetPos = (long)(ratio * totalLen);
                    // A click at ratio 1 gives a target equal to the length and is not applied.
                    if (targetPos >= 0 && targetPos < totalLen)
                    {
                        soundPlayer.SetPosition(targetPos);
                        soundPlayer._PausePos = targetPos;
                    }
                }
                // The flags stay set for two seconds and are then cleared from a thread-pool task,
                // not on the UI thread.
                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    ClearSeekFlags(resultsVm, soundPlayer);
                });
            }
            else
            {
                resultsVm.bMiniWaveformSeekPending = true;
                soundPlayer._ManualSeekActive = true;
                resultsVm.dMiniWaveformPendingSeekRatio = ratio;
                resultsVm.SelectRowInDataGrid(sound);
                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    ClearSeekFlags(resultsVm, soundPlayer);
                });
            }
        }

        /// <summary>
        /// Null arguments are skipped individually, so either flag can be cleared alone.
        /// </summary>
        private void ClearSeekFlags(ResultsViewModel resultsVm, SoundPlayer soundPlayer)
        {
            if (resultsVm != null)
                resultsVm.bMiniWaveformSeekPending = false;
            if (soundPlayer != null)
                soundPlayer._ManualSeekActive = false;
        }

        /// <summary>
        /// Releases the capture taken in OnPointerPressed and marks the release handled.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        // ====================================
        // Public method
        // ====================================

        public void SetWaveformData(short[][] waveData, int channels, double duration)
        {
            // Sets state the way a successful load does, without checking FilePath. The array is
            // stored as given, and _loadAttempted keeps a later deferred load from replacing it.
            _waveformData = waveData;
            _channels = channels;
            _duration = duration;
            _cachedGeometry = null;
            _cachedMaxValue = 0;
            _loadAttempted = true;
            _isLoading = false;
            InvalidateVisual();
        }

    }
}

/*
 * Keeps MarkerItems, the grid rows for cue, region, loop and sync markers, in step with the marker
 * controls WaveformView draws and the marker list MyWaveForm holds. DisplayMarkers rebuilds rows
 * from that list, the Add commands append rows and controls after permission and file checks, and
 * Refresh then re-sorts them by position text. Selecting or editing a row converts between
 * timeline pixels, seconds and samples and moves the playhead through SelMarker. Auto-detect
 * stores an onset analysis and shows filtered preview markers that the sliders re-filter until
 * Accept or Cancel; with auto-write on, changes end in SaveMarkerData.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Services;
using elvezo.Models;
using elvezo.Models.Tools;
using elvezo.MenuBinding;
using elvezo.Services;
using elvezo.ViewModels.Options;
using elvezo.Views.Tools;
using FluentAvalonia.UI.Controls;
using Dock.Model.Mvvm.Controls;
using ReactiveUI;
using System;
using System.Threading.Tasks;
using System.Reactive.Concurrency;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Svg.Model;
using Path = System.IO.Path;
 
using Un4seen.Bass;
using elvezo.WPFSoundVisualizationLib;
using static elvezo.Models.Tools.MarkerPanelModel;

namespace elvezo.ViewModels.Tools
{
	 
	public partial class MarkersViewModel : Tool
	{
		#region MarkersViewModel Ctor

		/// <summary>
		/// 
		/// </summary>
		public MarkersViewModel()
		{ 
			// Publishes this object through the static Instance, which the handlers themselves
			// read back (for example Instance.IsAutoWrite), so a later construction replaces the
			// reference every caller sees.
			Instance = this;
			// The collection must exist before any command runs, since every Add, Refresh and grid
			// handler indexes into it or appends to it.
			MarkerItems		= new ObservableCollection<MarkerPanelModel>();

			// Each parameterless command just calls its handler; for the async void handlers such
			// as OnAddCue the command returns at the handler's first await, before its dialog is
			// answered.
			AddCue			        = ReactiveCommand.Create(OnAddCue);
			AddSync			        = ReactiveCommand.Create(OnAddSync);
			AddRegion		        = ReactiveCommand.Create(OnAddRegion);
			AddLoop			        = ReactiveCommand.Create(OnAddLoop);
			AutoDetect		        = ReactiveCommand.Create(OnDetectOnsets);
			AcceptAutoDetect        = ReactiveCommand.Create(OnAcceptAutoDetect);
			CancelAutoDetect        = ReactiveCommand.Create(OnCancelAutoDetect);
			ResetOnsetSliders       = ReactiveCommand.Create(OnResetOnsetSliders);
			WriteMarkerData	        = ReactiveCommand.Create(OnWriteMarkerData);
			ClearMarkerList	        = ReactiveCommand.Create(OnClearMarkerList);
			// The grid event commands receive the raw event args forwarded from the view, so the
			// handlers read row and column indexes straight from them.
			MarkerGrid_KeyDown	    = ReactiveCommand.Create<KeyEventArgs>(OnMarkerGrid_KeyDown);
			MarkerGrid_CellEditEnded= ReactiveCommand.Create<BHDataGridCellEditEndedEventArgs>(OnMarkerGrid_CellEditEnded);
			MarkerGrid_PreparingCellForEdit = ReactiveCommand.Create<BHDataGridPreparingCellForEditEventArgs>(OnMarkerGrid_PreparingCellForEdit);
			MarkerGrid_PointerPressed      = ReactiveCommand.Create<PointerPressedEventArgs>(OnMarkerGrid_PointerPressed);
			MarkerGrid_PointerReleased     = ReactiveCommand.Create<PointerReleasedEventArgs>(OnMarkerGrid_PointerReleased);
		}
		#endregion

		#region MarkersViewModel ReactiveUI Command Props

		public IReactiveCommand AddCue				{ get; }
		public IReactiveCommand AddSync				{ get; }
		public IReactiveCommand AddRegion			{ get; }
		public IReactiveCommand AddLoop				{ get; }
		public IReactiveCommand AutoDetect			{ get; }
		public IReactiveCommand AcceptAutoDetect    { get; }
		public IReactiveCommand CancelAutoDetect    { get; }
		public IReactiveCommand ResetOnsetSliders   { get; }
		public IReactiveCommand WriteMarkerData		{ get; }
		public IReactiveCommand ClearMarkerList		{ get; }
		public ReactiveCommand<KeyEventArgs, System.Reactive.Unit> MarkerGrid_KeyDown									{ get; }
		public ReactiveCommand<BHDataGridCellEditEndedEventArgs, System.Reactive.Unit> MarkerGrid_CellEditEnded		{ get; }
		public ReactiveCommand<BHDataGridPreparingCellForEditEventArgs, System.Reactive.Unit> MarkerGrid_PreparingCellForEdit { get; }
		public ReactiveCommand<PointerPressedEventArgs, System.Reactive.Unit> MarkerGrid_PointerPressed				{ get; }
		public ReactiveCommand<PointerReleasedEventArgs, System.Reactive.Unit> MarkerGrid_PointerReleased				{ get; }

		#endregion

		#region MarkersViewModel Public Props	

		/// <summary>
		/// Static access point used by this class and by other view models; it holds the last
		/// instance constructed.
		/// </summary>
		public static MarkersViewModel Instance;

		/// <summary>
		/// Set true by DisplayMarkers when a nonzero sync point produced a SYNC row, and reset to
		/// false at the start of each DisplayMarkers run.
		/// </summary>
		public bool     IsSyncExist = false;
		/// <summary>
		/// Raised while the SYNC name cell is being edited, so that OnMarkerGrid_CellEditEnded
		/// ignores that one edit and clears the flag.
		/// </summary>
		public bool     IsSyncEdit  = false;
		/// <summary>
		/// True from OnMarkerGrid_PreparingCellForEdit until the next pointer release; while set,
		/// the delayed single-click jump and the reselection on release are skipped, so editing a
		/// cell does not move the playhead a second time.
		/// </summary>
		public bool		bCellEditing			= false;

		/// <summary>
		/// Text of the cell before editing began, compared with the new text in CellEditEnded to
		/// decide whether anything changed; emptied after each edit.
		/// </summary>
		public string editCellValue = "";

		/// <summary>
		/// When false, setting IsAutoWrite does not push the value back to WaveformOptionViewModel,
		/// which stops the two view models calling each other in a loop during UpdateValue.
		/// </summary>
		private bool    _isCast = true;

		private bool    _isAutoDetectPreviewActive = false;
		/// <summary>
		/// Markers, grid rows and waveform control ids of the current auto-detect preview; all
		/// three are set together by PlacePreviewMarkers and nulled together by
		/// ClearPreviewMarkers. The preview rows are never added to MarkerItems.
		/// </summary>
		private List<MarkerClass.MarkerStruct> _previewMarkers = null;
		private List<MarkerPanelModel> _previewRows = null;
		private List<int> _previewWaveformIds = null;

		// Stored raw onsets for live re-filtering
		private List<OnsetMarker> _lastRawOnsets = null;
		/// <summary>
		/// The full analysis is kept so ReapplyOnsetFilters can rerun onset detection on its
		/// FftFrames without reading the file again.
		/// </summary>
		private FullAnalysisResult _lastAnalysisResult = null;

		/// <summary>
		/// True when auto-detected markers are shown as preview awaiting Accept/Cancel.
		/// </summary>
		public bool IsAutoDetectPreviewActive
		{
			get => _isAutoDetectPreviewActive;
			// Becomes true only when PlacePreviewMarkers placed at least one marker, and is
			// cleared by Accept, Cancel, clearing and empty re-detection.
			set => SetProperty(ref _isAutoDetectPreviewActive, value);
		}

		// Auto Detect onset tuning
		private float _onsetSensitivity = 3.0f;
		private float _onsetMinStrength = 0.3f;

		/// <summary>
		/// Setting a slider only stores the value; the preview changes when ReapplyOnsetFilters
		/// runs, which compares this against _lastAppliedSensitivity to decide whether detection
		/// must run again. Defaults match what OnResetOnsetSliders restores: 3.0, 0.3 and 200 ms.
		/// </summary>
		public float OnsetSensitivity
		{
			get => _onsetSensitivity;
			set => SetProperty(ref _onsetSensitivity, value);
		}

		/// <summary>
		/// Onsets whose Strength is below this are dropped in PlacePreviewMarkers before gap
		/// filtering.
		/// </summary>
		public float OnsetMinStrength
		{
			get => _onsetMinStrength;
			set => SetProperty(ref _onsetMinStrength, value);
		}

		private double _onsetMinGapMs = 200.0;
		/// <summary>
		/// Minimum distance in milliseconds between a new onset marker and any existing cue or
		/// already placed onset; converted to samples in PlacePreviewMarkers.
		/// </summary>
		public double OnsetMinGapMs
		{
			get => _onsetMinGapMs;
			set => SetProperty(ref _onsetMinGapMs, value);
		}

		// Stored fields for live re-filtering
		private int _lastAnalysisSampleRate = 48000;
		/// <summary>
		/// These defaults are replaced by the values of the last analysis in OnDetectOnsets;
		/// together they convert onset frame indexes into sample positions.
		/// </summary>
		private int _lastAnalysisChannels = 1;
		private int _lastAnalysisFftSize = 4096;
		/// <summary>
		/// Sensitivity that produced _lastRawOnsets; a slider value differing from it by more than
		/// 0.01 triggers a new detection.
		/// </summary>
		private float _lastAppliedSensitivity = 3.0f;

		private bool _IsMarkerFocusable = true;
		public bool IsMarkerFocusable
		{
			get => _IsMarkerFocusable;
			set => SetProperty(ref _IsMarkerFocusable, value);
		}

		private bool _IsAddRegionActive;
		/// <summary>
		/// Beyond storing the flag, the setter decides whether the waveform's edit buttons show and
		/// enables the destructive trim and delete-region menu actions to match.
		/// </summary>
		public bool IsAddRegionActive
		{
			get => _IsAddRegionActive;
			set
			{
				SetProperty( ref _IsAddRegionActive, value );
				try
				{
					// Edit buttons follow value only when the extract-button option is not
					// "Hidden", the build is Cloudpack, and the selected sound is absent or not a
					// cloud pack; in every other case they are hidden whatever value is.
					if( elvezoOptions.Instance.WaveformOption.ExtractButtons.Equals("Hidden"))
					{
						WaveformViewModel.Instance.bShowEditBtns = false;
					}
					else
					{
						if( MainWindowViewModel.Instance.Version == Model.Enum.VersionControl.Cloudpack)
						{
							SoundViewModel item = MainWindowViewModel.Instance.SelectedSound;
							if( item != null && item.is_cloudpack != Model.Enum.CloudPackType.None )
							{
								WaveformViewModel.Instance.bShowEditBtns = false;
							}
							else
							{
								WaveformViewModel.Instance.bShowEditBtns = value;
							}
						}
						else
						{
							WaveformViewModel.Instance.bShowEditBtns = false;
						}
					}

					// The menu actions follow value directly, without the version or cloud-pack
					// checks above, so they can be enabled while the buttons stay hidden.
					if( MainMenuService.Instance != null )
					{
						MainMenuService.Instance.Action_Waveform_Trim_File_Destructively.IsEnabled = value;
						MainMenuService.Instance.Action_Waveform_Delete_Selected_Region.IsEnabled = value;
					}
				}
				catch (Exception exc)
				{
					// SetProperty has already run, so after any failure here the flag keeps its
					// new value and only the message is logged.
					Utils.DeepLogWrite( exc.Message );
				}
			}
		}
		/// <summary>
		/// The backing store is the option object's field itself, passed by ref, so this property
		/// and the saved waveform options share one value.
		/// </summary>
		public bool IsAutoWrite
		{
			get => elvezoOptions.Instance.WaveformOption.IsAutoWrite;
			set
			{
				SetProperty(ref elvezoOptions.Instance.WaveformOption.IsAutoWrite, value );

				// Keeps the waveform's auto-write toggle in step on every assignment.
				WaveformViewModel.Instance.AutoWrite.IsChecked = value;

				if (_isCast)
				{
					WaveformOptionViewModel.Instance?.UpdateValue(value);
				}
			}
		}
		/// <summary>
		/// Entry point for WaveformOptionViewModel to push a change without it being sent back.
		/// Setting the opposite value first makes the second assignment a real change, so
		/// SetProperty notifies bindings even when the stored value already equalled isAutoWrite.
		/// </summary>
		public void UpdateValue(bool isAutoWrite)
		{
			_isCast = false;

			IsAutoWrite = !isAutoWrite;
			IsAutoWrite = isAutoWrite;

			_isCast = true;
		}

		private int _MarkerIdx		= -1;
		/// <summary>
		/// Row index selected in the grid, -1 for none. Every assignment runs
		/// MarkerItem_SelectionChanged, even when the index stays the same.
		/// </summary>
		public int MarkerIdx
		{
			get => _MarkerIdx;
			set
			{
				SetProperty( ref _MarkerIdx, value );
				MarkerItem_SelectionChanged( value );
			}
		}
		/// <summary>
		/// Opacity and read-only state live in the main options, so they are stored with the other
		/// settings.
		/// </summary>
		public double MarkerGridOpacity
		{
			get => elvezoOptions.Instance.MainOption.MarkerGridOpacity;
			set => SetProperty( ref elvezoOptions.Instance.MainOption.MarkerGridOpacity, value );
		}
		public bool IsMarkerGridReadOnly
		{
			get => elvezoOptions.Instance.MainOption.IsMarkerGridReadOnly;
			set => SetProperty( ref elvezoOptions.Instance.MainOption.IsMarkerGridReadOnly, value );
		}

		/// <summary>
		/// Only checks that the event source is a control; it has no other effect.
		/// </summary>
		private void OnMarkerGrid_PointerPressed(PointerPressedEventArgs e)
		{
			try
			{
				if (e == null || e.Source == null)
				{
					return;
				}

				Control control = e.Source as Control;
				if (control == null)
				{
					return;
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "OnMarkerGrid_PointerPressed: " + ex.Message);
			}
		}

		/// <summary>
		/// Clicking the row that is already selected does not change MarkerIdx, so this handler
		/// walks up from the clicked control to its row and re-runs the selection logic to move the
		/// playhead again.
		/// </summary>
		private void OnMarkerGrid_PointerReleased(PointerReleasedEventArgs e)
		{
			try
			{
				if (e == null || e.Source == null)
				{
					return;
				}

				Control control = e.Source as Control;
				if (control == null)
				{
					return;
				}

				// The expected hierarchy is control inside a cell, cell inside a cells presenter,
				// presenter templated by a row; any other shape ends the handler quietly.
				BHDataGridCell cell = control.Parent as BHDataGridCell;
				if (cell == null)
				{
					return;
				}

				BHDataGridCellsPresenter presenter = cell.Parent as BHDataGridCellsPresenter;
				if (presenter == null)
				{
					return;
				}

				BHDataGridRow row = presenter.TemplatedParent as BHDataGridRow;
				if (row == null)
				{
					return;
				}

				// A release while a cell edit is under way is skipped so the edit is not
				// disturbed.
				if (row.Index == MarkerIdx && !bCellEditing)
				{
					MarkerItem_SelectionChanged(MarkerIdx);
				}
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "OnMarkerGrid_PointerReleased: " + ex.Message);
			}
			finally
			{
				// The edit flag lasts at most until the next pointer release, whichever path the
				// handler took.
				bCellEditing = false;
			}
		}

		/// <summary>
		/// Hides the yellow in/out markers, pauses playback and, 100 ms later on the UI thread,
		/// jumps to the chosen marker unless a cell edit started in the meantime. Nothing happens
		/// at all when markers are hidden; a negative index only hides the yellow markers.
		/// </summary>
		private void MarkerItem_SelectionChanged( int selIdx)
		{
			if( WaveformViewModel.Instance.IsHideMarkers )
			{
				return;
			}
			WaveformViewModel.Instance.mrkInYellowVisible = false;
			WaveformViewModel.Instance.mrkOutYellowVisible = false;
			if( selIdx < 0) 
			{
				return;
			}
			SoundPlayer.Instance.Pause();

			// -100 stays as the id when the row slot holds null.
			int identifier = -100;
			// selIdx must be below MarkerItems.Count; a larger index throws here.
			MarkerPanelModel item = MarkerItems[ selIdx ];
			if (item != null)
			{
				identifier = item.identifier;
			}

			// The delay runs on the task pool and the jump is scheduled back on the main thread,
			// because OnSingleClickTimerElapsed works on view state and checks bCellEditing only
			// after the wait.
			RxApp.TaskpoolScheduler.Schedule(async () =>
			{
				await Task.Delay(100);

				RxApp.MainThreadScheduler.Schedule(() =>
				{
					OnSingleClickTimerElapsed(identifier);
				});
			});
		}

		private void OnSingleClickTimerElapsed(int identifier)
		{
			if (!bCellEditing)
			{
				Utils.UserLogWrite(LogEventType.Debug, "OnSingleClickTimerElapsed: before SelMarker");
				SelMarker(identifier);
			}
		}

		/// <summary>
		/// Converts a marker's pixel position and width on the timeline into seconds and moves the
		/// playhead there. option false, used while preparing a cell edit, lets the move happen
		/// even though bCellEditing is true and is forwarded to MovePlayHeadToMarker.
		/// </summary>
		public void SelMarker( int identifier, bool option=true)
		{
			try
			{
				double sec = 0.0;
				double duration = 0.0;
				double markerPos = 0.0;
				double markerDuration = 0.0;

				if (WaveformViewModel.Instance == null)
				{
					Utils.LogWrite(LogEventType.Warning, "SelMarker: WaveformViewModel.Instance is null");
					return;
				}

				// GetMarkerInfo must return exactly two values, read here as the marker's x
				// position and width in timeline pixels.
				List<double> item = WaveformViewModel.Instance.GetMarkerInfo(identifier);
				if (item == null || item.Count != 2)
				{
					Utils.LogWrite(LogEventType.Warning, "SelMarker: Invalid marker info for identifier: " + identifier);
					return;
				}

				markerPos = item[0];
				markerDuration = item[1];

				if (WaveformTimeline.Instance == null)
				{
					Utils.LogWrite(LogEventType.Warning, "SelMarker: WaveformTimeline.Instance is null");
					return;
				}

				// Auto-zoom out if marker is outside visible range
				if (markerPos < 0 || markerPos + markerDuration > WaveformTimeline.Instance.Width)
				{
					// Zoom out to full view to show the marker
					WaveformViewModel.Instance.UnZoomWaveformFull();

					// Re-get marker info after zoom
					item.Clear();
					// The info is fetched again because unzooming moves every marker control, so
					// the earlier pixel values no longer apply.
					item = WaveformViewModel.Instance.GetMarkerInfo(identifier);
					if (item == null || item.Count != 2)
					{
						return;
					}

					markerPos = item[0];
					markerDuration = item[1];
				}

				if (MyWaveForm.Instance == null)
				{
					Utils.LogWrite(LogEventType.Warning, "SelMarker: MyWaveForm.Instance is null");
					return;
				}

				// The seconds are computed inside a UI-thread callback, so sec and duration are
				// captured locals set later, and this method returns before the playhead moves.
				Dispatcher.UIThread.InvokeAsync(() =>
				{
					try
					{
						if (!WaveformViewModel.Instance._zoomed)
						{
							if (WaveformTimeline.Instance.Width <= 1)
							{
								Utils.LogWrite(LogEventType.Warning, "SelMarker: Invalid WaveformTimeline width");
								return;
							}
							// Unzoomed, the timeline spans the whole channel: Width 1001,
							// markerPos 250 and ChannelLength 10 s give sec = 250 / 1000 × 10 =
							// 2.5.
							sec = (markerPos / (WaveformTimeline.Instance.Width - 1)) * MyWaveForm.Instance.ChannelLength;
						}
						else
						{
							// Zoomed, the view spans zoomList[zoomLevel] to zoomList[zoomLevel +
							// 1], so a next entry must exist.
							if (WaveformViewModel.Instance.zoomList == null || WaveformViewModel.Instance.zoomLevel + 1 >= WaveformViewModel.Instance.zoomList.Count)
							{
								Utils.LogWrite(LogEventType.Warning, "SelMarker: Invalid zoom level or zoom list");
								return;
							}
							
							// The zoom window's start and end are recomputed and stored back on
							// WaveformViewModel in frames, seconds rounded to 2 places, and bytes,
							// so other code reading these fields sees the current level.
							WaveformViewModel.Instance._zoomStart = WaveformViewModel.Instance.zoomList[WaveformViewModel.Instance.zoomLevel];
							WaveformViewModel.Instance._zoomEnd = WaveformViewModel.Instance.zoomList[WaveformViewModel.Instance.zoomLevel + 1];
							WaveformViewModel.Instance._zoomStartSec = Math.Round(MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomStart, true), 2);
							WaveformViewModel.Instance._zoomEndSec = Math.Round(MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomEnd, false), 2);
							WaveformViewModel.Instance._zoomStartBytes = MyWaveForm.Instance.SecToBytes(WaveformViewModel.Instance._zoomStartSec, WaveformViewModel.Instance.streamLength, WaveformViewModel.Instance.channelLen);
							WaveformViewModel.Instance._zoomEndBytes = MyWaveForm.Instance.SecToBytes(WaveformViewModel.Instance._zoomEndSec, WaveformViewModel.Instance.streamLength, WaveformViewModel.Instance.channelLen);
							if (WaveformTimeline.Instance.Width <= 1 || (WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec) == 0)
							{
								Utils.LogWrite(LogEventType.Warning, "SelMarker: Invalid zoom calculation parameters");
								return;
							}
							// Pixels map into the zoom window: a window of 2.00 to 4.00 s, Width
							// 1001 and markerPos 500 give 500 / 1000 × 2 + 2 = 3.0 s.
							sec = (markerPos / (WaveformTimeline.Instance.Width - 1)) * (WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec) + WaveformViewModel.Instance._zoomStartSec;
						}
						sec = Math.Round(sec, 3);

						// A zero pixel width means a cue or sync point, which gets duration 0;
						// regions and loops scale their width by the same span as the position.
						if (markerDuration == 0.0)
						{
							duration = 0.0;
						}
						else
						{
							if (WaveformTimeline.Instance.Width <= 1)
							{
								Utils.LogWrite(LogEventType.Warning, "SelMarker: Invalid WaveformTimeline width for duration calculation");
								return;
							}
							if (!WaveformViewModel.Instance._zoomed)
							{
								duration = (markerDuration / (WaveformTimeline.Instance.Width - 1)) * MyWaveForm.Instance.ChannelLength;
							}
							else
							{
								if (WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec == 0)
								{
									Utils.LogWrite(LogEventType.Warning, "SelMarker: Invalid zoom duration calculation parameters");
									return;
								}
								duration = (markerDuration / (WaveformTimeline.Instance.Width - 1)) * (WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec);
							}
							duration = Math.Round(duration, 3);
						}

						// During an edit only calls with option false move the playhead.
						if (!bCellEditing || !option)
						{
							WaveformViewModel.Instance.MovePlayHeadToMarker(sec, duration, option);
						}
					}
					catch (Exception ex)
					{
						Utils.LogWrite(LogEventType.Error, "SelMarker Async: " + ex.Message);
					}
				});
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "SelMarker: " + ex.Message);
			}
		}

		private bool _IsVisibleEditButtons = true;
		public bool IsVisibleEditButtons
		{
			get => _IsVisibleEditButtons;
			set => SetProperty( ref _IsVisibleEditButtons, value );
		}

		/// <summary>
		/// Bound to the grid; Refresh replaces its contents with new row objects, so references to
		/// earlier rows go stale after every Refresh.
		/// </summary>
		private ObservableCollection<MarkerPanelModel> _MarkerItems;
		public ObservableCollection<MarkerPanelModel> MarkerItems
		{
			get => _MarkerItems;
			set => SetProperty( ref _MarkerItems, value );
		}

		#endregion

		#region MarkersViewModel Public Methods

		/// <summary>
		/// Adds a named cue at the trigger marker, or at the playhead when the trigger is hidden.
		/// The checks run in order: build above Player, marker-edit permission, markers shown, a
		/// selected local non-cloud sound, and a WAV file; each failure returns, most with a status
		/// message.
		/// </summary>
		public async void OnAddCue()
		{
			if( MainWindowViewModel.Instance.Version <= Model.Enum.VersionControl.Player )
			{
				return;
			}
			if (!UserSessionManager.Instance.CanPerformOperation(Model.Enums.OperationType.MarkerEdit)) 
			{
				string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(Model.Enums.OperationType.MarkerEdit);
				Utils.ShowInfoMessage(LogEventType.Warning, "Permission Denied:", permissionMessage);
				return;
			}
			if (elvezoOptions.Instance.WaveformOption.IsHideMarkers)
			{
				Utils.SetMark("Not Allowed When Hide Markers is ON");
				return;
			}

			SoundViewModel ritem = MainWindowViewModel.Instance.SelectedSound;
			if( ritem == null )
			{
				return;
			}
			if( ritem.sFullPath.StartsWith( "http" ) || MainWindowViewModel.Instance.isLocalCloud )
			{
				Utils.SetMark("Not Allowed for HTTP Files:" );
				return;
			}
			if( !Utils.isWaveFile( ritem.filename ) )
			{
				Utils.SetMark("WAV Files Only");
				return;
			}

			double curPos;
			if (WaveformViewModel.Instance.mrkTriggerVisible)
			{
				// The trigger position is its left margin plus a fixed 11.75-pixel offset.
				curPos = WaveformViewModel.Instance.mrkTriggerMargin.Left + 11.75;
			}
			else
			{
				curPos = WaveformViewModel.Instance.mrkPlayHeadMargin.Left;
			}

			string         markerName   = "";
			string extra        = "(Auto-Write is Disabled)";
			// With auto-write on, playback stops before the dialog and the dialog's extra line is
			// left empty; otherwise that line warns that auto-write is disabled.
			if( IsAutoWrite )
			{
				SoundPlayer.Instance.Stop();
				extra =	"";
			}

			markerName = await Utils.ShowInputDialog("Input Marker Name:", extra, "/Assets/Markers/BHMarkerOrange.svg"); ;
			// A cancelled or empty name aborts without adding anything.
			if( string.IsNullOrEmpty( markerName ))
			{
				Utils.SetMark("No Marker Name Added");
				return;
			}

			// Zoomed pixels are mapped to a byte offset inside the zoom window, then to the
			// matching pixel on the unzoomed timeline by dividing by TotalSampleCount × 2.
			// Example: Width 1001, curPos 500 and window bytes 100000 to 300000 give x = 200000;
			// with TotalSampleCount 400000, curPos = 200000 / 800000 × 1000 = 250.
			if( WaveformViewModel.Instance._zoomed )
			{
				double x  = (((double)curPos / (WaveformTimeline.Instance.Width - 1)) * (WaveformViewModel.Instance._zoomEndBytes - WaveformViewModel.Instance._zoomStartBytes)) + WaveformViewModel.Instance._zoomStartBytes;
				curPos = x / (MyWaveForm.Instance.TotalSampleCount * 2) * (WaveformTimeline.Instance.Width - 1);
			}

			// Full-view pixels map to seconds over the channel length, rounded to milliseconds for
			// the position text.
			double sec = (((double)curPos / (WaveformTimeline.Instance.Width - 1) ) * MyWaveForm.Instance.ChannelLength );
			sec = Math.Round( sec, 3);
			// Rows and waveform markers are added only when the sound has a folder; Refresh and
			// auto-write still run when it does not.
			if (ritem.sFolder.Length != 0)
			{
				MarkerPanelModel item = new MarkerPanelModel();
				item.type = "CUE";
				item.name = markerName;
				item.position = ConvertTimeToString(sec, false);
				item.duration = ConvertTimeToString(0, true);
				// The new cue's identifier is the waveform's current marker count, which ties this
				// row to the control created by AddCueMarker.
				item.identifier = WaveformView.Instance.GetMarkerCount();

				MarkerItems.Add(item);

				WaveformView.Instance.AddCueMarker( item.identifier, (double)curPos, item.name, elvezoOptions.Instance.WaveformOption.IsHideMarkers );
			}

			// Refresh re-sorts rows by position text, so the new cue lands in time order.
			Refresh();

			if (Instance.IsAutoWrite)
			{
				SaveMarkerData(ritem);
			}

			return;
		}

		/// <summary>
		/// Next identifier counter: DisplayMarkers resets it to 0 and counts up per loaded marker,
		/// and accepting onsets sets it past the added ones.
		/// </summary>
		public static int uniNum;

		/// <summary>
		/// Runs the same checks as OnAddCue, then analyses the whole file asynchronously, stores
		/// the result for live re-filtering and shows the onsets as preview markers. Nothing is
		/// written to the file or the marker list until the preview is accepted.
		/// </summary>
		public async void OnDetectOnsets()
		{
			if( MainWindowViewModel.Instance.Version <= Model.Enum.VersionControl.Player )
			{
				return;
			}
			if ( !UserSessionManager.Instance.CanPerformOperation(Model.Enums.OperationType.MarkerEdit ) )
			{
				string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(Model.Enums.OperationType.MarkerEdit);
				Utils.ShowInfoMessage( LogEventType.Warning, "Permission Denied:", permissionMessage );
				return;
			}
			if( elvezoOptions.Instance.WaveformOption.IsHideMarkers )
			{
				Utils.SetMark( "Not Allowed When Hide Markers is ON" );
				return;
			}

			SoundViewModel ritem = MainWindowViewModel.Instance.SelectedSound;
			if( ritem == null )
			{
				return;
			}
			if( ritem.sFullPath.StartsWith( "http" ) || MainWindowViewModel.Instance.isLocalCloud )
			{
				Utils.SetMark( "Not Allowed for HTTP Files:" );
				return;
			}
			if( !Utils.isWaveFile( ritem.filename ) )
			{
				Utils.SetMark( "WAV Files Only" );
				return;
			}

			var vm = WaveformViewModel.Instance;
			if( vm == null || MyWaveForm.Instance == null )
			{
				return;
			}

			Utils.SetMark( "Detecting Onsets..." );

			try
			{
				int fftSize = 4096;
				int channels = MyWaveForm.Instance.ChannelNumber;

				// A spectral bridge already held by the waveform view model is reused; otherwise a
				// new one with a 4096-point FFT is created for this call.
				var analysis = await (vm.SpectralBridge ?? new BassSpectralBridge(fftSize)).AnalyzeFileAsync( ritem.sFullPath );
				if( analysis?.Onsets == null || analysis.Onsets.Count == 0 )
				{
					Utils.SetMark( "No Onsets Detected" );
					return;
				}

				// Analysis details are stored so PlacePreviewMarkers and ReapplyOnsetFilters can
				// convert frames to samples later without repeating the analysis.
				_lastAnalysisResult      = analysis;
				_lastRawOnsets           = analysis.Onsets;
				_lastAnalysisSampleRate  = analysis.SampleRate;
				// A non-positive channel count from the analysis falls back to the waveform's
				// channel count.
				_lastAnalysisChannels    = analysis.Channels > 0 ? analysis.Channels : channels;
				_lastAnalysisFftSize     = fftSize;
				// Recording the sensitivity used keeps ReapplyOnsetFilters from rerunning
				// detection when only the strength or gap slider moves.
				_lastAppliedSensitivity  = _onsetSensitivity;

				PlacePreviewMarkers();
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "DetectOnsets: " + ex.Message);
				Utils.SetMark("Onset Detection Failed");
			}
		}

		/// <summary>
		/// Applies current sensitivity/strength/gap filters to raw onsets and renders preview markers.
		/// Called after initial detection and on each live slider change.
		/// </summary>
		private void PlacePreviewMarkers()
		{
			// Without raw onsets there is nothing to filter and the current preview stays as it
			// is.
			if( _lastRawOnsets == null || _lastRawOnsets.Count == 0 ) return;

			// Old preview controls are removed first so each call redraws the preview from
			// scratch.
			ClearPreviewMarkers();

			long totalSampleCount = MyWaveForm.Instance.TotalSampleCount;
			double channelDuration = MyWaveForm.Instance.ChannelLength;
			int channelCount = MyWaveForm.Instance.ChannelNumber;
			// A zero or negative sample count, duration or channel count returns after the old
			// preview was cleared, leaving IsAutoDetectPreviewActive unchanged.
			if( totalSampleCount <= 0 || channelDuration <= 0 || channelCount <= 0 ) return;

			double timelineWidth = WaveformTimeline.Instance.Width - 1;
			// Preview ids start at the current marker count so they follow the ids of existing
			// markers.
			int markerCount = WaveformView.Instance.GetMarkerCount();

			// The gap is converted to samples with the waveform's samples per second: 200 ms with
			// TotalSampleCount 960000 over 10 s gives 0.2 × 96000 = 19200 samples.
			long gapSamples = (long)(_onsetMinGapMs / 1000.0 * totalSampleCount / channelDuration);

			// Only cues (SampleCount 0) take part in spacing, so regions and loops do not block
			// onsets; each placed onset is appended too, so onsets keep the gap from each other as
			// well.
			var existingPositions = new List<long>();
			if( MyWaveForm.Instance.ListMarker != null )
			{
				foreach( var m in MyWaveForm.Instance.ListMarker )
				{
					if( m.SampleCount == 0 )
						existingPositions.Add( m.SamplePosition );
				}
			}

			// Strength filtering runs before gap filtering, so a weak onset never blocks a
			// stronger one nearby.
			var filteredOnsets = _lastRawOnsets.Where( o => o.Strength >= _onsetMinStrength ).ToList();

			int onsetNumber = 0;
			int placed = 0;
			var markerList = new List<MarkerClass.MarkerStruct>();
			var previewRows = new List<MarkerPanelModel>();
			var waveformIds = new List<int>();

			for( int i = 0; i < filteredOnsets.Count; i++ )
			{
				// Frame index times FFT size over sample rate times channels gives seconds, which
				// then scale to the waveform's sample positions. Example: frame 100, FFT 4096,
				// 48000 Hz and 1 channel give 8.533 s; at 96000 samples per second that is sample
				// 819200.
				long samplePos = (long)((double)filteredOnsets[i].FrameIndex * _lastAnalysisFftSize / (double)(_lastAnalysisSampleRate * _lastAnalysisChannels) * totalSampleCount / channelDuration);

				bool tooClose = false;
				foreach( long existing in existingPositions )
				{
					if( Math.Abs( samplePos - existing ) < gapSamples )
					{
						tooClose = true;
						break;
					}
				}
				// Skipped onsets do not use up a number, so names run Onset 1, Onset 2 and so on
				// without gaps.
				if( tooClose ) continue;

				onsetNumber++;
				existingPositions.Add( samplePos );

				var newMarker = new MarkerClass.MarkerStruct
				{
					Text          = $"Onset {onsetNumber}",
					SamplePosition = samplePos,
					SampleOffset   = 0,
					SampleCount    = 0,
					LoopLength     = 0,
					LoopType       = 0,
					PlayCount      = 0,
				};
				markerList.Add( newMarker );

				// curPos is the full-view pixel and sec2 the row time; with 1 channel, sample
				// 819200 of 960000 over 10 s gives 8.533 s.
				double curPos = (samplePos / (double)totalSampleCount) * timelineWidth;
				double sec2   = (samplePos / (double)totalSampleCount) * channelDuration * channelCount;
				sec2 = Math.Round( sec2, 3 );

				var item = new MarkerPanelModel
				{
					type = "CUE",
					name = newMarker.Text,
					position = ConvertTimeToString( sec2, false ),
					duration = ConvertTimeToString( 0, true ),
					identifier = markerCount + placed
				};
				previewRows.Add( item );
				waveformIds.Add( item.identifier );

				// Preview markers are drawn through their own add call with a short ~n label; the
				// rows built here stay with the preview and do not appear in the grid.
				WaveformView.Instance.AddPreviewCueMarker( item.identifier, curPos, $"~{onsetNumber}" );

				placed++;
			}

			_previewMarkers    = markerList;
			_previewRows       = previewRows;
			_previewWaveformIds = waveformIds;
			// The preview is active only when at least one onset survived both filters.
			IsAutoDetectPreviewActive = placed > 0;

			Utils.SetMark( placed > 0
				? $"Preview: {placed} Onsets (Accept or Cancel)"
				: "No Onsets at Current Settings" );
			Utils.DeepLogWrite($"AutoDetect Preview: {_lastRawOnsets.Count} raw → {filteredOnsets.Count} filtered → {placed} shown");
		}

		private void ClearPreviewMarkers()
		{
			// Removes only the preview controls from the waveform and forgets the preview lists;
			// raw onsets, the analysis and the active flag are left to the caller.
			if( _previewWaveformIds != null )
			{
				foreach( int id in _previewWaveformIds )
					WaveformView.Instance?.RemoveMarker( id );
			}
			_previewMarkers    = null;
			_previewRows       = null;
			_previewWaveformIds = null;
		}

		/// <summary>
		/// Re-apply sensitivity/strength/gap filters. Re-runs detection only if sensitivity changed.
		/// </summary>
		public void ReapplyOnsetFilters()
		{
			// Without a stored analysis that has FFT frames, slider moves do nothing.
			if( _lastAnalysisResult == null || _lastAnalysisResult.FftFrames == null ) return;

			// Only re-detect if sensitivity actually changed
			if( Math.Abs( _onsetSensitivity - _lastAppliedSensitivity ) > 0.01f )
			{
				// Re-run detection with new sensitivity
				var engine = new MeteringEngine( _lastAnalysisFftSize, _lastAnalysisSampleRate );
				// Detection reruns on the kept FFT frames with the stored FFT size and sample
				// rate, replacing the raw onsets.
				_lastRawOnsets = engine.DetectOnsets( _lastAnalysisResult.FftFrames, _onsetSensitivity );
				_lastAppliedSensitivity = _onsetSensitivity;
			}

			// An empty result clears the preview and reports it instead of leaving stale markers
			// on screen.
			if( _lastRawOnsets == null || _lastRawOnsets.Count == 0 )
			{
				ClearPreviewMarkers();
				IsAutoDetectPreviewActive = false;
				Utils.SetMark( "No Onsets at Current Sensitivity" );
				return;
			}

			// Re-place preview markers with new strength/gap filters
			PlacePreviewMarkers();
		}

		/// <summary>
		/// Turns the preview into real cue markers: each is appended to the waveform's marker list,
		/// given a grid row and drawn as a normal cue. Preview controls are removed first, so
		/// GetMarkerCount no longer counts them when the new identifiers are assigned.
		/// </summary>
		private void OnAcceptAutoDetect()
		{
			if( _previewMarkers == null || _previewMarkers.Count == 0 )
			{
				return;
			}

			if( IsAutoWrite )
			{
					SoundPlayer.Instance.Stop();
			}

		var pendingMarkers = _previewMarkers;
		ClearPreviewMarkers();

		// Positions are recomputed from the sample positions with the same formulas
		// PlacePreviewMarkers used, not taken from the preview rows.
		long totalSampleCount  = MyWaveForm.Instance.TotalSampleCount;
		double channelDuration = MyWaveForm.Instance.ChannelLength;
		int channelCount       = MyWaveForm.Instance.ChannelNumber;
		double timelineWidth   = WaveformTimeline.Instance.Width - 1;
		int markerCount        = WaveformView.Instance.GetMarkerCount();

		for( int i = 0; i < pendingMarkers.Count; i++ )
		{
			var m = pendingMarkers[i];
			MyWaveForm.Instance.ListMarker.Add( m );

			double curPos = (m.SamplePosition / (double)totalSampleCount) * timelineWidth;
			double sec    = (m.SamplePosition / (double)totalSampleCount) * channelDuration * channelCount;
			sec = Math.Round( sec, 3 );

			var item = new MarkerPanelModel
			{
				type       = "CUE",
				name       = m.Text,
				position   = ConvertTimeToString( sec, false ),
				duration   = ConvertTimeToString( 0, true ),
				identifier = markerCount + i
			};
			// Identifiers run markerCount, markerCount + 1 and so on in list order, matching the
			// controls AddCueMarker creates.
			MarkerItems.Add( item );
			WaveformView.Instance.AddCueMarker( item.identifier, curPos, item.name, elvezoOptions.Instance.WaveformOption.IsHideMarkers );
		}

		// uniNum moves past the new identifiers.
		uniNum = markerCount + pendingMarkers.Count;

		Refresh();

		if( IsAutoWrite )
		{
			// SaveMarkerData gets null here, as it does from the write command; the cue, region
			// and loop paths pass the selected sound.
			SaveMarkerData( null );
		}

		int accepted = pendingMarkers.Count;
		Utils.SetMark( $"Accepted {accepted} Onset Markers" );
		Utils.DeepLogWrite($"AutoDetect: Accepted {accepted} onset markers");

			// Clear preview state but keep filter values for potential re-run
			_previewMarkers    = null;
			_previewRows       = null;
			_previewWaveformIds = null;
			// After this, slider changes have no effect until detection runs again.
			_lastRawOnsets     = null;
			_lastAnalysisResult = null;
			IsAutoDetectPreviewActive = false;
		}

		/// <summary>
		/// Restores the default slider values and re-filters; if sensitivity differed from the last
		/// applied value, detection runs again.
		/// </summary>
		private void OnResetOnsetSliders()
		{
			OnsetSensitivity = 3.0f;
			OnsetMinStrength = 0.3f;
			OnsetMinGapMs = 200.0;
			ReapplyOnsetFilters();
		}

		/// <summary>
		/// Removes the preview and drops the stored analysis, so later slider changes do nothing
		/// until detection runs again. MarkerItems and the waveform's marker list are untouched.
		/// </summary>
		private void OnCancelAutoDetect()
		{
			ClearPreviewMarkers();
			_lastRawOnsets      = null;
			_lastAnalysisResult = null;
			IsAutoDetectPreviewActive = false;
			Utils.SetMark( "Auto-Detect Cancelled" );
		}

		/// <summary>
		/// Places the sync point at the playhead, then records its sample position on the waveform
		/// view model.
		/// </summary>
		public void OnAddSync()
		{
			if( !UserSessionManager.Instance.CanPerformOperation(Model.Enums.OperationType.MarkerEdit ))
			{
				string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(Model.Enums.OperationType.MarkerEdit);
				Utils.ShowInfoMessage( LogEventType.Warning, "Permission Denied:", permissionMessage );
				return;
			}

			double curPos = WaveformViewModel.Instance.mrkPlayHeadMargin.Left;
			AddSyncPoint( curPos );
			// UpdateSyncPoint is skipped when the tab is not search results, markers are hidden,
			// or a Cloudpack build has an HTTP or local-cloud sound; these match the cases where
			// AddSyncPoint stops with a message.
			if( MainWindowViewModel.Instance.TabState != Model.Enum.TabStateEnum.SearchResults || WaveformViewModel.Instance.IsHideMarkers || (MainWindowViewModel.Instance.Version == Model.Enum.VersionControl.Cloudpack && (MainWindowViewModel.Instance.SelectedSound?.sFullPath.StartsWith("http") == true || MainWindowViewModel.Instance.isLocalCloud)) )
			{
				return;
			}

			// Pixel to seconds rounded to 3 places, then to samples per channel: curPos 250 of
			// Width 1001 over 10 s gives 2.5 s, and with TotalSampleCount 960000 and 2 channels
			// that is 2.5 × 960000 / 20 = 120000.
			long sample = (long)(Math.Round( ((curPos / (WaveformTimeline.Instance.Width - 1)) * MyWaveForm.Instance.ChannelLength), 3) * MyWaveForm.Instance.TotalSampleCount / (MyWaveForm.Instance.ChannelLength *MyWaveForm.Instance.ChannelNumber));
			WaveformViewModel.Instance.UpdateSyncPoint( sample );
		}
		/// <summary>
		/// Keeps a single sync point: an earlier SYNC row and its marker control, identifier -1,
		/// are removed before the new one is added. All row and marker changes here happen only in
		/// the Cloudpack build.
		/// </summary>
		public void AddSyncPoint( double curPos )
		{
			if (!UserSessionManager.Instance.CanPerformOperation(Model.Enums.OperationType.MarkerEdit)) 
			{
				string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(Model.Enums.OperationType.MarkerEdit);
				Utils.ShowInfoMessage( LogEventType.Warning, "Permission Denied:", permissionMessage );
				return;
			}
			if( MainWindowViewModel.Instance.TabState != Model.Enum.TabStateEnum.SearchResults )
			{
				Utils.SetMark("Results List Only!");
				return;
			}
			if( WaveformViewModel.Instance.IsHideMarkers )
			{
				Utils.SetMark("Not Allowed When Hide Markers is ON");
				return;
			}
			if( MainWindowViewModel.Instance.Version == Model.Enum.VersionControl.Cloudpack)
			{
				SoundViewModel ritem = MainWindowViewModel.Instance.SelectedSound;
				if( ritem == null )
				{
					return;
				}
				if(ritem.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud)
				{
					Utils.SetMark("Not Allowed for HTTP Files:");
					return;
				}

				double position  = (((double)curPos / (WaveformTimeline.Instance.Width-1)) * MyWaveForm.Instance.ChannelLength);
				position = Math.Round( position, 3);

				MarkerPanelModel item = null;
				if (ritem.sFolder.Length != 0)
				{
					// Only the first Sync row is removed, and the loop stops right after the
					// removal, so the collection is not iterated further once it has changed.
					int idx = 0;
					foreach (MarkerPanelModel row in MarkerItems)
					{
						if (row.type == "Sync")
						{
							MarkerItems.Remove( row );
							break;
						}
						idx++;
					}

					// Identifier -1 is the sync point's fixed id, which DisplayMarkers also gives
					// the SYNC row.
					WaveformViewModel.Instance.RemoveMarkerControl(-1);
					item = new MarkerPanelModel();
					item.type = "Sync";
					item.name = "SYNC";
					item.position = ConvertTimeToString(position, false);
					item.duration = ConvertTimeToString(0, true);
					item.identifier = -1;

					MarkerItems.Add(item);
				}

				// The waveform sync marker is drawn even when the sound has no folder and so no
				// row was added.
				WaveformView.Instance.AddSync( (double)curPos, elvezoOptions.Instance.WaveformOption.IsHideMarkers );
				Refresh();
			}
		}

		/// <summary>
		/// Adds a named region spanning the current yellow in/out selection after the same checks
		/// as OnAddCue, then hides the selection visuals.
		/// </summary>
		public async void OnAddRegion()
		{
			if( MainWindowViewModel.Instance.Version <= Model.Enum.VersionControl.Player )
			{
				return;
			}
			if (!UserSessionManager.Instance.CanPerformOperation(Model.Enums.OperationType.MarkerEdit)) 
			{
				string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(Model.Enums.OperationType.MarkerEdit);
				Utils.ShowInfoMessage( LogEventType.Warning, "Permission Denied:", permissionMessage );
				return;
			}
			if (elvezoOptions.Instance.WaveformOption.IsHideMarkers)
			{
				Utils.SetMark("Not Allowed When Hide Markers is ON");
				return;
			}

			SoundViewModel ritem = MainWindowViewModel.Instance.SelectedSound;
			if( ritem == null )
			{
				return;
			}
			if( ritem.sFullPath.StartsWith( "http" ) || MainWindowViewModel.Instance.isLocalCloud )
			{
				Utils.SetMark("Not Allowed for HTTP Files:" );
				return;
			}
			if( !Utils.isWaveFile( ritem.filename ) ) 
			{
				Utils.SetMark("WAV Files Only");
				return;
			}
			string         markerName   = "";
			string extra        = "(Auto-Write is Disabled)";
			if( IsAutoWrite )
			{
				SoundPlayer.Instance.Stop();
				extra =	"";
			}

			markerName = await Utils.ShowInputDialog("Input Region Name:", extra, "/Assets/Markers/BHMarkerPurpleDouble.svg" );
			if( string.IsNullOrEmpty( markerName ))
			{
				Utils.SetMark("No Marker Name Added");
				return;
			}
			double yellowSec = 0.0;
			double yellowEnd = 0.0;
			
			yellowSec = WaveformViewModel.Instance.mrkInYellowMargin.Left;
			yellowEnd = WaveformViewModel.Instance.mrkOutYellowMargin.Left;

			if (ritem.sFolder.Length != 0)
			{
				MarkerPanelModel item = new MarkerPanelModel();
				item.type = "Region";
				item.name = markerName;
				// The row's time comes from the seconds of the selected (or zoomed) frames, while the
				// waveform marker below uses the yellow in/out pixel margins.
				WaveformViewModel.Instance._zoomStartSec = Math.Round(MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomStart, true), 2);
				WaveformViewModel.Instance._zoomEndSec = Math.Round(MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomEnd, false), 2);
				item.position = ConvertTimeToString(WaveformViewModel.Instance._zoomStartSec, false);
				item.duration = ConvertTimeToString(WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec, true);
				item.identifier = WaveformView.Instance.GetMarkerCount();

				MarkerItems.Add(item);

				// The out margin's offset is added before the width is taken: in at 100, out at
				// 300 and offset 5 give a width of 205 pixels.
				yellowEnd += WaveformViewModel.Instance.mrkOutYellowMarginOffset;
				WaveformView.Instance.AddRegionMarker( item.identifier, yellowSec, yellowEnd - yellowSec, item.name, elvezoOptions.Instance.WaveformOption.IsHideMarkers );

				// Once the selection has become a marker, its visuals are hidden and the range
				// opacity is reset.
				WaveformViewModel.Instance.selectionBoxVisible = false;
				WaveformViewModel.Instance.selectionHighlightVisible = false;
				WaveformViewModel.Instance.selectionRangeVisible = false;
				WaveformViewModel.Instance.mrkInYellowVisible = false;
				WaveformViewModel.Instance.mrkOutYellowVisible = false;
				WaveformViewModel.Instance.selectionRangeOpacity=1;
				Refresh();

				if (Instance.IsAutoWrite)
				{
					SaveMarkerData(ritem);
				}
			}
		}
		/// <summary>
		/// Same flow as OnAddRegion, except that the row type is Loop and the waveform draws a loop
		/// marker.
		/// </summary>
		public async void OnAddLoop()
		{
			if( MainWindowViewModel.Instance.Version <= Model.Enum.VersionControl.Player )
			{
				return;
			}
			if (!UserSessionManager.Instance.CanPerformOperation(Model.Enums.OperationType.MarkerEdit)) 
			{
				string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(Model.Enums.OperationType.MarkerEdit);
				Utils.ShowInfoMessage( LogEventType.Warning, "Permission Denied:", permissionMessage );
				return;
			}
			if (elvezoOptions.Instance.WaveformOption.IsHideMarkers)
			{
				Utils.SetMark("Not Allowed When Hide Markers is ON");
				return;
			}
			SoundViewModel ritem = MainWindowViewModel.Instance.SelectedSound;
			if( ritem == null )
			{
				return;
			}
			if( ritem.sFullPath.StartsWith( "http" ) || MainWindowViewModel.Instance.isLocalCloud )
			{
				Utils.SetMark("Not Allowed for HTTP Files:" );
				return;
			}
			if( !Utils.isWaveFile( ritem.filename ) )
			{
				Utils.SetMark("WAV Files Only");
				return;
			}
			string         markerName   = "";
			string extra        = "(Auto-Write is Disabled)";
			if( IsAutoWrite )
			{
				SoundPlayer.Instance.Stop();
				extra =	"";
			}

			markerName = await Utils.ShowInputDialog("Input Loop Name:", extra, "/Assets/Markers/BHMarkerBlueDouble.svg");
			if( string.IsNullOrEmpty( markerName ))
			{
				Utils.SetMark("No Marker Name Added");
				return;
			}
			double yellowSec = 0.0;
			double yellowEnd = 0.0;

			yellowSec = WaveformViewModel.Instance.mrkInYellowMargin.Left;
			yellowEnd = WaveformViewModel.Instance.mrkOutYellowMargin.Left;

			if (ritem.sFolder.Length != 0)
			{
				MarkerPanelModel item = new MarkerPanelModel();
				item.type = "Loop";
				item.name = markerName;
				// Same timing rule as regions: row time from the selected frames, waveform marker from
				// the yellow margins.
				WaveformViewModel.Instance._zoomStartSec = Math.Round(MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomStart, true), 2);
				WaveformViewModel.Instance._zoomEndSec = Math.Round(MyWaveForm.Instance.FrameToSec(WaveformViewModel.Instance._zoomEnd, false), 2);
				item.position = ConvertTimeToString(WaveformViewModel.Instance._zoomStartSec, false);
				item.duration = ConvertTimeToString(WaveformViewModel.Instance._zoomEndSec - WaveformViewModel.Instance._zoomStartSec, true);
				item.identifier = WaveformView.Instance.GetMarkerCount();

				MarkerItems.Add(item);

				yellowEnd += WaveformViewModel.Instance.mrkOutYellowMarginOffset;
				WaveformView.Instance.AddLoopMarker( item.identifier, yellowSec, yellowEnd - yellowSec, item.name, elvezoOptions.Instance.WaveformOption.IsHideMarkers );

				WaveformViewModel.Instance.selectionBoxVisible = false;
				WaveformViewModel.Instance.selectionHighlightVisible = false;
				WaveformViewModel.Instance.selectionRangeVisible = false;
				WaveformViewModel.Instance.mrkInYellowVisible = false;
				WaveformViewModel.Instance.mrkOutYellowVisible = false;
				WaveformViewModel.Instance.selectionRangeOpacity=1;
				Refresh();

				if (Instance.IsAutoWrite)
				{
					SaveMarkerData(ritem);
				}
			}
		}

		/// <summary>
		/// Removes the first row with the identifier, hiding its highlight and yellow markers when
		/// it is the selected region or loop. The file is rewritten only when bDel is true and
		/// auto-write is on; the waveform control is not touched here.
		/// </summary>
		public void RemoveMarkerItem(int id, bool bDel)
		{
			SoundViewModel ritem = MainWindowViewModel.Instance.SelectedSound;
			if( ritem == null )
			{
				return;
			}
			if( ritem.sFullPath.StartsWith( "http" ) || MainWindowViewModel.Instance.isLocalCloud )	// Web mode
			{
				Utils.SetMark("Not Allowed for HTTP Files:" );
				return;
			}

			for (int i = 0; i < MarkerItems.Count; i++)
			{
				MarkerPanelModel item = MarkerItems[i];
				if (item.identifier == id)
				{
					if (item.type.Equals("Region") || item.type.Equals("Loop"))
					{
						if (MarkerIdx == i)
						{
							WaveformViewModel.Instance.selectionHighlightVisible = false;
							WaveformViewModel.Instance.selectionRangeVisible = false;
							WaveformViewModel.Instance.mrkInYellowVisible = false;
							WaveformViewModel.Instance.mrkOutYellowVisible = false;
						}
					}

					MarkerItems.RemoveAt( i );

					// Both the break and the return end the search after the one removal.
					if (!elvezoOptions.Instance.WaveformOption.IsAutoWrite || !bDel)
						break;

					// OnWriteMarkerData repeats the permission and hidden-markers checks before
					// saving.
					OnWriteMarkerData();
					return;
				}
			}
		}

		/// <summary>
		/// Sorts rows by their position text and repopulates the collection with fresh copies
		/// holding type, name, position, duration and identifier. Zero-padded text such as
		/// 00:05.000 sorts before 00:12.500, so rows appear in time order.
		/// </summary>
		public void Refresh()
		{
			List<MarkerPanelModel> ar = new List<MarkerPanelModel>(MarkerItems);
			ar.Sort(new MarkerModelComparer());

			MarkerItems.Clear();
			for (int i = 0; i < ar.Count; i++)
			{
				MarkerPanelModel item = new MarkerPanelModel();
				item.type = ar[i].type;
				item.name = ar[i].name;
				item.position = ar[i].position;
				item.duration = ar[i].duration;
				item.identifier = ar[i].identifier;

				MarkerItems.Add(item);
			}
		}

		/// <summary>
		/// Empties the grid and any auto-detect preview, ending live re-filtering; waveform marker
		/// controls other than the preview are left alone.
		/// </summary>
		public void ClearMarkerItems()
		{
			MarkerItems.Clear();
			ClearPreviewMarkers();
			_lastRawOnsets      = null;
			_lastAnalysisResult = null;
			IsAutoDetectPreviewActive = false;
		}

		/// <summary>
		/// Rebuilds the grid for the selected sound: one row per marker from the newest history
		/// snapshot or the waveform's marker list, plus a SYNC row when a sync point is set, then
		/// sorts. Identifiers are 0, 1, 2 and so on in list order, with -1 for sync. Failures are
		/// logged, and a failing marker is skipped without stopping the rest.
		/// </summary>
		public void DisplayMarkers()
		{
			try
			{
				uniNum = 0;
				IsSyncExist = false;

				SoundViewModel ritem = MainWindowViewModel.Instance.SelectedSound;
				if (ritem == null)
				{
					Utils.LogWrite(LogEventType.Warning, "DisplayMarkers: FileInfo is null");
					return;
				}

				// Edit buttons show only for sounds that are not cloud packs.
				IsVisibleEditButtons = (ritem.is_cloudpack == Model.Enum.CloudPackType.None);
				ClearMarkerItems();

				if (MyWaveForm.Instance == null)
				{
					Utils.LogWrite(LogEventType.Warning, "DisplayMarkers: MyWaveForm.Instance is null");
					return;
				}

				if (MainWindowViewModel.Instance.TabState != Model.Enum.TabStateEnum.SearchResults )
				{
					try
					{
						ritem.channels = MyWaveForm.Instance.ChannelNumber;
					}
					catch (Exception ex)
					{
						Utils.LogWrite(LogEventType.Error, "DisplayMarkers: Error setting channels: " + ex.Message);
					}
				}

				List<MarkerClass.MarkerStruct> bradavanCues = null;
				try
				{
					if (WaveformViewModel.Instance == null)
					{
						Utils.LogWrite(LogEventType.Warning, "DisplayMarkers: WaveformViewModel.Instance is null");
						return;
					}
					
					// The latest entry in the marker history wins over the waveform's own list
					// whenever history exists.
					if (WaveformViewModel.Instance.markerHistoryList != null && WaveformViewModel.Instance.markerHistoryList.Count > 0)
					{
						bradavanCues = WaveformViewModel.Instance.markerHistoryList.Last();
					}
					else if (MyWaveForm.Instance != null)
					{
						bradavanCues = MyWaveForm.Instance.ListMarker;
					}
				}
				catch (Exception ex)
				{
					Utils.LogWrite(LogEventType.Error, "DisplayMarkers: Error retrieving marker list: " + ex.Message);
					bradavanCues = null;
				}
				
				long totalSampleCount = 0;
				double channelLength = 0;
				try
				{
					// With frame lengths recorded, the last one becomes the sample total and the
					// channel length is scaled to match: 480000 of 960000 samples over 10 s gives
					// 5 s.
					if (WaveformViewModel.Instance != null && WaveformViewModel.Instance.frameLengthList != null &&
					    WaveformViewModel.Instance.frameLengthList.Count > 0 && MyWaveForm.Instance != null)
					{
						totalSampleCount = WaveformViewModel.Instance.frameLengthList.Last();
						if (MyWaveForm.Instance.TotalSampleCount > 0)
						{
							channelLength = ((double)totalSampleCount / MyWaveForm.Instance.TotalSampleCount) * MyWaveForm.Instance.ChannelLength;
						}
						else
						{
							Utils.LogWrite(LogEventType.Warning, "DisplayMarkers: TotalSampleCount is zero");
							channelLength = MyWaveForm.Instance.ChannelLength;
						}
					}
					else if (MyWaveForm.Instance != null)
					{
						totalSampleCount = MyWaveForm.Instance.TotalSampleCount;
						channelLength = MyWaveForm.Instance.ChannelLength;
					}
					else
					{
						Utils.LogWrite(LogEventType.Warning, "DisplayMarkers: MyWaveForm.Instance is null");
						return;
					}
				}
				catch (Exception ex)
				{
					Utils.LogWrite(LogEventType.Error, "DisplayMarkers: Error calculating sample count and channel length: " + ex.Message);
					return;
				}

				if (ritem != null && !string.IsNullOrEmpty(ritem.sFolder))
				{
					if (bradavanCues != null)
					{
					try
					{
						int count = bradavanCues.Count;
						for (int i = 0; i < count; i++)
						{
							try
							{
								MarkerPanelModel item = new MarkerPanelModel();
								item.imageIdx = "";
								
								// Verify index is still valid
								if (i >= bradavanCues.Count)
								{
									Utils.LogWrite(LogEventType.Warning, $"DisplayMarkers: Index {i} is out of range for bradavanCues with count {bradavanCues.Count}");
									continue;
								}

								MarkerClass.MarkerStruct newMarker = bradavanCues[i];
								// LoopType 1 marks a loop; otherwise a zero SampleCount is a cue
								// and anything else a region.
								if (newMarker.LoopType == 1)
								{
									item.type = "Loop";
									item.imageIdx = "Loop";
								}
								else
								{
									item.type = (newMarker.SampleCount == 0) ? "CUE" : "Region";
								}

								string markerText = "";
								if (!string.IsNullOrEmpty(newMarker.Text))
								{
									// Marker text may carry extra data after "||", and only the
									// part before it is shown; a separator at index 0 keeps the
									// whole text.
									int sepIdx = newMarker.Text.IndexOf("||");
									markerText = newMarker.Text;
									if (sepIdx > 0)
									{
										markerText = newMarker.Text.Substring(0, sepIdx);
									}
								}
								item.name = markerText;

								// A cue stored at position 0 with a positive offset is placed at
								// the offset instead.
								if (item.type == "CUE" && newMarker.SamplePosition == 0 && newMarker.SampleOffset > 0)
								{
									newMarker.SamplePosition = newMarker.SampleOffset;
								}

								if (totalSampleCount > 0 && MyWaveForm.Instance != null && MyWaveForm.Instance.ChannelNumber > 0)
								{
									// Samples map to seconds times the channel count: 240000 of
									// 960000 over 10 s with 2 channels gives 5.0 s. The duration
									// is end time minus start, so a cue shows --.
									double sec = ((double)newMarker.SamplePosition / totalSampleCount) * channelLength * MyWaveForm.Instance.ChannelNumber;
									item.position = ConvertTimeToString(Math.Round(sec, 3), false);

									double secEnd = ((double)(newMarker.SamplePosition + newMarker.SampleCount) / totalSampleCount) * channelLength * MyWaveForm.Instance.ChannelNumber;
									item.duration = ConvertTimeToString(Math.Round(secEnd - sec, 3), true);
								}
								else
								{
									// Handle case where we can't calculate accurate times
									item.position = "00:00.000";
									item.duration = "00:00.000";
								}
								// The identifier comes from uniNum, which advances only when a row
								// is added, so a failing marker leaves no gap.
								item.identifier = uniNum;
								MarkerItems.Add(item);
								uniNum++;
							}
							catch (Exception ex)
							{
								Utils.LogWrite(LogEventType.Error, $"DisplayMarkers: Error processing marker at index {i}: {ex.Message}");
							}
						}
					}
					catch (Exception ex)
					{
						Utils.LogWrite(LogEventType.Error, "DisplayMarkers: Error processing markers list: " + ex.Message);
					}
					}

					long cuePoint = 0;
					try
					{
						// When the sound has been edited and sync points are listed, the newest
						// one wins; otherwise the sound's stored sync point is used, and 0 means
						// no sync row.
						if (WaveformViewModel.Instance.syncPointList.Count > 0 && MainWindowViewModel.Instance.bIsEdited)
						{
							cuePoint = WaveformViewModel.Instance.syncPointList.Last();
						}
						else if (ritem.sync_point != null)
						{
							cuePoint = (long)ritem.sync_point;
						}
						else
						{
							cuePoint = 0;
							Utils.DeepLogWrite("DisplayMarkers: sync_point is null");
						}
					}
					catch (Exception ex)
					{
						Utils.LogWrite(LogEventType.Error, "DisplayMarkers: Error processing sync_point: " + ex.Message);
						cuePoint = 0;
					}

					if (cuePoint != 0)
					{
						MarkerPanelModel item = new MarkerPanelModel();
						item.type = "Sync";
						item.name = "SYNC";
						// Same conversion as for markers; the duration is always 0 and so shows as
						// --.
						double sec = ((double)cuePoint / totalSampleCount) * channelLength * MyWaveForm.Instance.ChannelNumber;
						item.position = ConvertTimeToString(Math.Round(sec, 3), false);
						double secEnd = sec;
						item.duration = ConvertTimeToString(Math.Round(secEnd - sec, 3), true);
						item.identifier = -1;

						MarkerItems.Add(item);
						IsSyncExist = true;

						// The sync marker is drawn here only for the local-files tab, queued on
						// the UI thread.
						if (MainWindowViewModel.Instance.TabState == Model.Enum.TabStateEnum.LocalFiles)
						{
							Dispatcher.UIThread.InvokeAsync(() =>
							{
								WaveformViewModel.Instance.DrawSyncPoint();
							});
						}
					}
				}

				// Sorting happens once, after all rows including SYNC are added.
				Refresh();
			}
			catch (Exception ex)
			{
				Utils.LogWrite(LogEventType.Error, "DisplayMarkers: Unhandled exception: " + ex.Message);
			}
		}
		/// <summary>
		/// Enter is marked handled so the grid's own Enter handling does not run; other keys pass
		/// through.
		/// </summary>
		private void OnMarkerGrid_KeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				e.Handled = true;
				return;
			}
		}
		/// <summary>
		/// Deletes the selected row and its waveform control, then hides the selection visuals.
		/// MarkerIdx must index an existing row when this is called.
		/// </summary>
		public void OnRemoveMarkerItem()
		{
			MarkerPanelModel item = MarkerItems[ MarkerIdx ];
			if( item != null )
			{
				SoundViewModel ritem = MainWindowViewModel.Instance.SelectedSound;
				if( ritem == null )
				{
					return;
				}
				if( ritem.sFullPath.StartsWith( "http" ) || MainWindowViewModel.Instance.isLocalCloud )
				{
					Utils.SetMark("Not Allowed for HTTP Files:" );
					return;
				}
				WaveformViewModel.Instance.RemoveMarkerControl( item.identifier );
				// Passing true lets RemoveMarkerItem save the file when auto-write is on.
				RemoveMarkerItem( item.identifier, true );
				WaveformViewModel.Instance.selectionBoxVisible = false;
				WaveformViewModel.Instance.selectionHighlightVisible = false;
				WaveformViewModel.Instance.selectionRangeVisible = false;
			}
		}

		#region Grid Events

		/// <summary>
		/// Runs as a cell enters edit mode: flags editing, pauses, moves the playhead to the row's
		/// marker and stores the cell's text in editCellValue for comparison when the edit ends.
		/// Display columns 3, 4 and 5 are name, position and duration; other columns leave
		/// editCellValue empty.
		/// </summary>
		private void OnMarkerGrid_PreparingCellForEdit(BHDataGridPreparingCellForEditEventArgs e)
		{
			int row = e.Row.Index;
			int column =  e.Column.DisplayIndex;

			// Only text-box editors are handled; any other editor leaves all flags untouched.
			TextBox tb = e.EditingElement as TextBox;
			if (tb == null)
			{
				return;
			}

			bCellEditing = true;
			MarkerPanelModel item = MarkerItems[row];
			int selectedIndex = -1;
			if (item != null)
			{
				selectedIndex = item.identifier;
			}
			editCellValue = "";

			SoundPlayer.Instance.Pause();
			// option false lets SelMarker move the playhead even though bCellEditing was just set.
			SelMarker(selectedIndex, false);

			if (column == 3)
			{
				string name = MarkerItems[row].name;
				// The SYNC name cannot be changed: its cell is disabled and IsSyncEdit tells
				// CellEditEnded to ignore the result.
				if (name.Equals("SYNC"))
				{
					BHDataGridCell editCell = tb.Parent as BHDataGridCell;
					if (editCell != null)
					{
						editCell.IsEnabled = false;
					}
					IsSyncEdit = true;
				}
				else
				{
					editCellValue = name;
				}
			}
			else if (column == 4)
			{
				editCellValue = MarkerItems[row].position;
			}
			else if (column == 5)
			{
				editCellValue = MarkerItems[row].duration;
			}

			// Selecting all text lets typing replace the old value at once.
			tb.SelectAll();
		}

		/// <summary>
		/// Applies a finished edit by comparing the row's new text with editCellValue. A changed
		/// name is sent to the waveform and always saved; a changed position is parsed, placed on
		/// the waveform and saved only when auto-write is on.
		/// </summary>
		private void OnMarkerGrid_CellEditEnded(BHDataGridCellEditEndedEventArgs e)
		{
			if (IsSyncEdit)
			{
				IsSyncEdit = false;
				return;
			}

			int row = e.Row.Index;
			int column = e.Column.DisplayIndex;

			bool bUpdate = false;
			if (column == 3)
			{
				int identifier = MarkerItems[row].identifier;
				string text = MarkerItems[row].name;

				if (!text.Equals(editCellValue))
				{
					bUpdate = true;
					WaveformViewModel.Instance.SetMarkerTextAt(identifier, text);
				}
			}
			else if (column == 4)
			{
				int identifier = MarkerItems[row].identifier;
				string edittedText = MarkerItems[row].position;

				if (!edittedText.Equals( editCellValue ))
				{
					double sec = ConvertStringToTime(edittedText);
					// Unparseable text gives -1 from ConvertStringToTime; the old text is put back
					// and nothing else happens.
					if (sec < 0)
					{
						MarkerItems[row].position = editCellValue;
						editCellValue = "";
						return;
					}
					double zoomWidth = WaveformTimeline.Instance.Width - 1;
					// Seconds become a full-view pixel: 2.5 s over 10 s on Width 1001 gives x =
					// 250.
					double _x = ((sec / MyWaveForm.Instance.ChannelLength) * zoomWidth);

					WaveformViewModel.Instance.SetMarkerPositionAt(identifier, _x.ToString() );
					// Refresh re-sorts, since the moved marker may change order.
					Refresh();
					bUpdate = Instance.IsAutoWrite;
				}
			}

			editCellValue = "";

			if (bUpdate)
			{
				SaveMarkerData(null);
			}
		}
		#endregion Grid Events

		/// <summary>
		/// Writes a new start into the first row with the identifier, leaving its duration
		/// unchanged.
		/// </summary>
		public void SetStartTime(int idx, double sec)
		{
			var x = ConvertTimeToString(sec, false);
			for (int i = 0; i < MarkerItems.Count; i++)
			{
				MarkerPanelModel item = MarkerItems[i];
				if (item.identifier == idx)
				{
					item.position = x;
					break;
				}
			}
		}
		/// <summary>
		/// Moves a row's start while keeping its end: start 2.0 and duration 3.0 end at 5.0, so a
		/// new start of 3.5 gives duration 1.5, and a start past the end gives 0.
		/// </summary>
		public void SetStartAndDuration( int idx, double sec)
		{
			var position = ConvertTimeToString(sec, false);
			for( int i = 0; i < MarkerItems.Count; i++ )
			{
				MarkerPanelModel item = MarkerItems[ i ];
				if( item.identifier == idx )
				{
					double oldTime = ConvertStringToTime( item.position ) + ConvertStringToTime( item.duration );
					// The duration is formatted with bDuration false, so it has three millisecond
					// digits and never shows --.
					var newDuration = ConvertTimeToString(Math.Max((oldTime - sec), 0),false);

					item.position = position;
					item.duration = newDuration;
					break;
				}
			}
		}
		/// <summary>
		/// Sets the duration to the new end minus the row's start, floored at 0: start 2.0 and end
		/// 4.25 give 2.25.
		/// </summary>
		public void SetEndTime(int idx, double sec)
		{
			for (int i = 0; i < MarkerItems.Count; i++)
			{
				MarkerPanelModel item = MarkerItems[i];
				if (item.identifier == idx)
				{
					double position = ConvertStringToTime( item.position );
					double x = Math.Max((sec - position), 0);
					string duration = ConvertTimeToString( x, false );

					item.duration = duration;
					break;
				}
			}
		}

		/// <summary>
		/// Selecting through MarkerIdx also runs the selection logic, so the playhead jumps after
		/// the 100 ms delay.
		/// </summary>
		public void SelectMarker(int identifier)
		{
			for( int i = 0; i < MarkerItems.Count; i++)
			{
				if (MarkerItems[i].identifier == identifier)
				{
					MarkerIdx = i;
					break;
				}
			}
		}
		/// <summary>
		/// Saves the markers on request after permission and hidden-marker checks; SaveMarkerData
		/// gets null as its sound.
		/// </summary>
		public void OnWriteMarkerData()
		{
			if( !UserSessionManager.Instance.CanPerformOperation(Model.Enums.OperationType.MarkerEdit ))
			{
				string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(Model.Enums.OperationType.MarkerEdit);
				Utils.ShowInfoMessage( LogEventType.Warning, "Permission Denied:", permissionMessage );
				return;
			}
			if( WaveformViewModel.Instance.IsHideMarkers )
			{
				Utils.SetMark( "Not Allowed When Hide Markers is ON" );
				return;
			}

			SaveMarkerData(null);
		}
		/// <summary>
		/// Removes every marker after confirmation: waveform controls from the last row to the
		/// first, then the rows and any preview, saving when auto-write is on. With no rows it
		/// returns before asking.
		/// </summary>
		public async void OnClearMarkerList()
		{
			if( !UserSessionManager.Instance.CanPerformOperation(Model.Enums.OperationType.MarkerEdit ))
			{
				string permissionMessage = UserSessionManager.Instance.GetPermissionDeniedMessage(Model.Enums.OperationType.MarkerEdit);
				Utils.ShowInfoMessage( LogEventType.Warning, "Permission Denied:", permissionMessage );
				return;
			}

			SoundViewModel ritem = MainWindowViewModel.Instance.SelectedSound;
			if( ritem == null )
			{
				return;
			}
			if( ritem.sFullPath.StartsWith("http") || MainWindowViewModel.Instance.isLocalCloud)
			{
				Utils.SetMark("Not Allowed for HTTP Files:");
				return;
			}

			if (MarkerItems.Count	== 0)
			{
				return;
			}

			var dlg = new Theme.UI.Controls.BHContentDialog() 
			{
				Title = "Clear All Markers",
				IsVisible = false,
				Content = "Are you sure you want to clear all markers?",
				Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(255, 226, 226, 226)),
				IsPrimaryButtonEnabled = true,
				IsSecondaryButtonEnabled = false,
				PrimaryButtonText = "Yes",
				SecondaryButtonText = "",
				CloseButtonText = "Cancel",
				DefaultButton = ContentDialogButton.Primary,
			};

			// Any answer other than Yes, including Cancel, leaves the markers in place.
			ContentDialogResult result = await dlg.ShowAsync();
			if (result != ContentDialogResult.Primary)
			{
				return;
			}

			for (int idx = MarkerItems.Count-1; idx >= 0; idx--)
			{
				WaveformViewModel.Instance.RemoveMarkerControl(Convert.ToInt32(MarkerItems[idx].identifier)	);
			}

			MarkerItems.Clear();
			ClearPreviewMarkers();
			_lastRawOnsets      = null;
			_lastAnalysisResult = null;
			IsAutoDetectPreviewActive = false;

			if( Instance.IsAutoWrite)
			{
				SaveMarkerData(ritem);
			}
		}

		/// <summary>
		/// Formats seconds as mm:ss.fff for positions or mm:ss.ff for durations, and a zero
		/// duration as --. Example: 75.4321 s gives min 1, sec 15 and 432 ms, so 01:15.432, or
		/// 01:15.43 as a duration.
		/// </summary>
		public string ConvertTimeToString(double tm, bool bDuration)
		{
			string STR = "";
			if (bDuration && tm == 0.0)
			{
				STR = "--";
			}
			else
			{
				int min = 0;
				int sec = 0;
				int milliSec = 0;
				min = (int)tm / 60;
				sec = (int)(tm - (min * 60));
				// Milliseconds are the rounded total in milliseconds minus the whole seconds,
				// truncated to an integer.
				milliSec = (int)Math.Round(tm * 1000, 3) - (((min * 60) + sec) * 1000);

				if (bDuration)
				{
					STR = String.Format("{0:00}:{1:00}.{2:00}", min, sec, milliSec / 10);
				}
				else
				{
					STR = String.Format("{0:00}:{1:00}.{2:000}", min, sec, milliSec);
				}
			}
			return STR;
		}

		/// <summary>
		/// Parses the formats above back to seconds from the right: the last part is seconds with
		/// decimals and the one before it minutes. "01:15.432" gives 15.432 + 60 = 75.432, "--"
		/// gives 0, parts beyond minutes are ignored, and a parse error returns -1.
		/// </summary>
		public double ConvertStringToTime(string tmStr)
		{
			double sec = 0.0;
			char[] separtor = { ':' };

			int unit = 0;
			string[] sArray = tmStr.Split(separtor);
			try
			{
				if (sArray.Length == 1 && sArray[0].Equals("--"))
				{
				}
				else
				{
					for (int i = sArray.Length - 1; i >= 0; i--)
					{
						if (unit == 0)
						{
							sec = sec + Convert.ToDouble(sArray[i], CultureInfo.InvariantCulture);
						}
						else if (unit == 1)
						{
							sec = sec + (Convert.ToInt32(sArray[i]) * 60);
						}
						unit++;
					}
				}
			}
			catch
			{
				sec = -1.0;
			}
			return sec;
		}

		/// <summary>
		/// Builds name, type, position and duration for entry idx of the given list, scaling sample
		/// counts by the channel count over length and multiplying by sec. When syncExist is true,
		/// the last index (markerCount - 1) is read as the sync point from syncPointList instead,
		/// with an empty name and zero duration.
		/// </summary>
		public (string name, string type, double position, double duration)  
			GetCueValues(List<MarkerClass.MarkerStruct> bradavanCues, long length, double sec, int idx, int markerCount, bool syncExist)
		{ 
			string name = "";
			string type = "";
			double position = 0;
			double duration = 0;

			if (syncExist && idx == (markerCount - 1))
			{
				position =  (((double)WaveformViewModel.Instance.syncPointList.Last() * MyWaveForm.Instance.ChannelNumber) / ((double)length)) * sec;
				type = "Sync";
			}
			else
			{
				name = bradavanCues[idx].Text;
				// Any positive LoopType counts as a loop here; otherwise a positive SampleCount is
				// a region, and anything else a cue.
				if( bradavanCues[ idx ].LoopType > 0)
				{
					type = "Loop";
				}
				else if (bradavanCues[ idx ].SampleCount > 0)
				{
					type = "Region";
				}
				else
				{
					type = "CUE";
				}
				// Example: SamplePosition 240000, 2 channels, length 960000 and sec 10 give a
				// position of 5.0.
				position = (((double)bradavanCues[ idx ].SamplePosition * MyWaveForm.Instance.ChannelNumber) / ((double)length)) * sec; 
				duration = (((double)bradavanCues[ idx ].SampleCount * MyWaveForm.Instance.ChannelNumber) / ((double)length)) * sec;
 
			}
			return (name, type, position, duration);
		}
	#endregion MarkersViewModel Public Methods

		/// <summary>
		/// Orders rows by comparing their position strings with string.Compare; the times are not
		/// parsed.
		/// </summary>
		public class MarkerModelComparer : IComparer<MarkerPanelModel>
		{
			int IComparer<MarkerPanelModel>.Compare(MarkerPanelModel x, MarkerPanelModel y)
			{
				return string.Compare(x.position, y.position);
			}
		}
	}
}

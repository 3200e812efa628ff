/*
 * Backs the target-application options panel: a lazily created shared instance exposes the
 * persisted settings held in elvezoOptions.Instance.TargetAppsOption, plus view-only visibility,
 * icon and tooltip state. Most option setters write straight into that shared options object
 * through RaiseAndSetIfChanged and then call SaveTargetAppOption, so each edit is saved at once.
 * ChangeControls is the hub: it asks MainWindowViewModel which of the primary and secondary apps
 * is running, and from that sets the running flag, the icon, which options are visible and whether
 * the drag-and-drop app row shows. Values also flow both ways with InfoStripViewModel and
 * CommandBarViewModel, and the _isPropertyChanged and _isCast flags stop a value pushed in from
 * those view models from being sent back to them.
 */
using System;
using System.Windows.Input;
using ReactiveUI;

using System.Collections.Generic;

using elvezo.Views.Documents;
using elvezo.Models;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.MenuBinding;

namespace elvezo.ViewModels.Options
{
	public class TargetAppsOptionViewModel : ReactiveObject
	{
		/// <summary>
		/// Created on the first read of Instance; the constructor stays public, so other code can
		/// still build a separate copy.
		/// </summary>
		private static TargetAppsOptionViewModel _Inst;
		public static TargetAppsOptionViewModel Instance
		{
			get
			{
				if (_Inst == null)
				{
					_Inst = new TargetAppsOptionViewModel();
				}
				return _Inst;
			}
		}

		/// <summary>
		/// Field initializers run before this body, so MainWindowViewModel.Instance and
		/// elvezoOptions.Instance must already exist.
		/// </summary>
		public TargetAppsOptionViewModel()
		{
			PrimaryWaveEditorCommand = ReactiveCommand.Create(OnPrimaryWaveEditor);
			SecondaryWaveEditorCommand = ReactiveCommand.Create(OnSecondaryWaveEditor);
			DnDApplicationCommand = ReactiveCommand.Create(OnDnDApplicationCommand);

			// Runs before the PropertyChanged handler is attached, so setting the first tooltips
			// does not mark the view model dirty.
			ChangeToolTips();
			this.PropertyChanged += TargetAppsOptionViewModel_PropertyChanged;

			RemovePrimaryCommand = ReactiveCommand.Create(OnRemovePrimary);
			RemoveSecondaryCommand = ReactiveCommand.Create(OnRemoveSecondary);
			RemoveDnDCommand = ReactiveCommand.Create(OnRemoveDnD);
		}

		VersionControl _Version = MainWindowViewModel.Instance.Version;
		public VersionControl Version
		{
			get { return _Version; }
			set { this.RaiseAndSetIfChanged(ref _Version, value); }
		}

		/// <summary>
		/// Set by any property change this object raises; nothing in this class clears it, so
		/// callers reset it after they have read it.
		/// </summary>
		public bool IsDirty = false;
		private void TargetAppsOptionViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			IsDirty = true;
		}

		/// <summary>
		/// Each read builds a new list from GeneralDataService.TargetApps, so adding or removing
		/// items on the result leaves the shared list untouched, though the items themselves are
		/// shared.
		/// </summary>
		public List<TargetAppModel> TargetApps
		{
			get
			{
				List<TargetAppModel> targetApps = new List<TargetAppModel>(GeneralDataService.TargetApps);
				return targetApps;
			}
		}

		/// <summary>
		/// Shared options object; the Idx and Is properties below pass ref to its members, so a set
		/// changes the stored settings directly.
		/// </summary>
		Models.Options.TargetAppsOption _TargetAppsOption = Models.elvezoOptions.Instance.TargetAppsOption;

		bool _IsVisibleBringToForeground = true;
		public bool IsVisibleBringToForeground
		{
			set { this.RaiseAndSetIfChanged(ref _IsVisibleBringToForeground, value); }
			get { return _IsVisibleBringToForeground; }
		}

		bool _IsVisibleUseDescForRegionName = true;
		public bool IsVisibleUseDescForRegionName
		{
			set { this.RaiseAndSetIfChanged(ref _IsVisibleUseDescForRegionName, value); }
			get { return _IsVisibleUseDescForRegionName; }
		}

		bool _IsVisibleFollowSessionFolder = true;
		public bool IsVisibleFollowSessionFolder
		{
			set
			{
				this.RaiseAndSetIfChanged(ref _IsVisibleFollowSessionFolder, value);
				// Forwards every assignment to the info strip, even when RaiseAndSetIfChanged
				// found no change.
				elvezo.ViewModels.Tools.InfoStripViewModel.Instance.VisibleFollowSessionFolder(value);
			}
			get { return _IsVisibleFollowSessionFolder; }
		}

		bool _IsVisibleSpotWithHandles = true;
		public bool IsVisibleSpotWithHandles
		{
			set { this.RaiseAndSetIfChanged(ref _IsVisibleSpotWithHandles, value); }
			get { return _IsVisibleSpotWithHandles; }
		}

		bool _IsVisibleSpotMultipleFilesInLine = true;
		public bool IsVisibleSpotMultipleFilesInLine
		{
			set { this.RaiseAndSetIfChanged(ref _IsVisibleSpotMultipleFilesInLine, value); }
			get { return _IsVisibleSpotMultipleFilesInLine; }
		}

		string _SelectedIcon = "";
		public string SelectedIcon
		{
			set { this.RaiseAndSetIfChanged(ref _SelectedIcon, value); }
			get { return _SelectedIcon; }
		}

		string _CurrentTargetName = "";
		public string CurrentTargetName
		{
			set { this.RaiseAndSetIfChanged(ref _CurrentTargetName, value); }
			get { return _CurrentTargetName; }
		}

		string _CurrentProjectName = "(none)";
		public string CurrentProjectName
		{
			set { this.RaiseAndSetIfChanged(ref _CurrentProjectName, value); }
			get { return _CurrentProjectName; }
		}

		string _CurrentProjectPath;
		public string CurrentProjectPath
		{
			set { this.RaiseAndSetIfChanged(ref _CurrentProjectPath, value); }
			get { return _CurrentProjectPath; }
		}

		/// <summary>
		/// Index into GeneralDataService.TargetApps; 0 is treated throughout as no primary app
		/// chosen.
		/// </summary>
		public int IdxPrimaryDAW
		{
			set
			{
				this.RaiseAndSetIfChanged(ref _TargetAppsOption.IdxPrimaryDAW, value);
				// Runs on every set, not only on a change, so choosing the same entry again still
				// refreshes controls, saves and restarts the session timers.
				ChangeControls("primary");
				elvezoOptions.Instance.SaveTargetAppOption();
				if(IsFollowSessionFolder)
				{
					MainWindowViewModel.Instance.StartSessionTimers();
				}
			}
			get { return _TargetAppsOption.IdxPrimaryDAW; }
		}

		/// <summary>
		/// Only ever set to true, by ChangeControls("view"); nothing in this class sets it back to
		/// false.
		/// </summary>
		public bool IsFromView = false;
		public int IdxSecondaryDAW
		{
			set
			{
				// Unlike the primary setter, this saves before refreshing controls; passing
				// "secondary" skips the primary block in ChangeControls.
				this.RaiseAndSetIfChanged(ref _TargetAppsOption.IdxSecondaryDAW, value);
				elvezoOptions.Instance.SaveTargetAppOption();

				ChangeControls("secondary");
				if(IsFollowSessionFolder)
				{
					MainWindowViewModel.Instance.StartSessionTimers();
				}
			}
			get { return _TargetAppsOption.IdxSecondaryDAW; }
		}

		/// <summary>
		/// The from argument limits the refresh: "secondary" skips the primary block, "primary"
		/// skips the secondary block, "" or "view" run both. The drag-and-drop visibility at the
		/// end is always recomputed.
		/// </summary>
		public void ChangeControls(string from = "")
		{
			if(from == "view")
			{
				IsFromView = true;
			}

			bool IsPrimary = MainWindowViewModel.Instance.IsTargetAppRunning(0);
			bool IsSecondary = MainWindowViewModel.Instance.IsTargetAppRunning(1);

			if(from != "secondary")
			{
				if(IdxPrimaryDAW > 0)
				{
					// Fetched before the running check so its icon can go to the open options view
					// when the primary app is found running.
					TargetAppModel targetApp = MainWindowViewModel.Instance.GetTargetApp(0);
					IsRunningTargetApp = IsPrimary;
					// The primary row shows only while session-folder following is on.
					IsVisiblePrimary = IsFollowSessionFolder;

					if(IsPrimary)
					{
						UpdateSelectedTargetAppIcon(IdxPrimaryDAW);
						if(OptionsView.Instance != null)
						{
							OptionsView.Instance.ChangeTargetAppIcon(targetApp.Icon);
						}
					}
				}
				else
				{
					IsVisiblePrimary = false;
					CurrentTargetName = "";
				}
			}

			// The command bar and option visibility follow the primary index even when the
			// secondary app is the one running; the block below may then replace the visibility.
			ViewModels.Tools.CommandBarViewModel.Instance.OnSelectedTargetApp(IdxPrimaryDAW);
			ShowHideControl(IdxPrimaryDAW);

			// The secondary only matters when both indices are chosen. Example: primary 2 not
			// running and secondary 3 running gives IsRunningTargetApp true, with the options and
			// icon of entry 3.
			if(from != "primary" && IdxPrimaryDAW > 0 && IdxSecondaryDAW > 0)
			{
				TargetAppModel targetApp = MainWindowViewModel.Instance.GetTargetApp(1);
				// A running primary takes precedence, so the secondary's state is used only when
				// the primary is not running.
				if(!IsPrimary)
				{
					IsRunningTargetApp = IsSecondary;
				}

				if(!IsPrimary && IsSecondary)
				{
					ShowHideControl(IdxSecondaryDAW);
					UpdateSelectedTargetAppIcon(IdxSecondaryDAW);
					if(OptionsView.Instance != null)
					{
						OptionsView.Instance.ChangeTargetAppIcon(targetApp.Icon);
					}
				}
			}

			// With no primary chosen the drag-and-drop row shows even if an app is running;
			// otherwise it shows only when neither app is running.
			if(IdxPrimaryDAW == 0 || (IsPrimary == false && IsSecondary == false))
			{
				IsVisibleDnDApp = true;
			}
			else if(IsPrimary | IsSecondary)
			{
				IsVisibleDnDApp = false;
			}
		}

		/// <summary>
		/// Reapplies visibility for the primary index so the Lite check at the end of
		/// ShowHideControl takes effect at once.
		/// </summary>
		public void UpdateVersion(VersionControl version)
		{
			Version = version;
			ShowHideControl(_TargetAppsOption.IdxPrimaryDAW);
		}

		/// <summary>
		/// idx indexes GeneralDataService.TargetApps directly, so it must be in range or the list
		/// indexer throws. A process name that matches no branch leaves the five flags as they were
		/// before the call.
		/// </summary>
		void ShowHideControl(int idx)
		{
			TargetAppModel targetApp = GeneralDataService.TargetApps[idx];

			// Not chained to the branches below; "none" matches none of them, so for it all five
			// options stay hidden.
			if(targetApp.sTargetAppProc == "none")
			{
				IsVisibleBringToForeground = false;
				IsVisibleFollowSessionFolder = false;
				IsVisibleSpotWithHandles = false;
				IsVisibleUseDescForRegionName = false;
				IsVisibleSpotMultipleFilesInLine = false;
			}

			if(targetApp.sTargetAppProc == "Nuendo" ||
				targetApp.sTargetAppProc == "Cubase")
			{
				IsVisibleBringToForeground = true;
				IsVisibleFollowSessionFolder = true;
				IsVisibleSpotWithHandles = true;
				IsVisibleUseDescForRegionName = true;
				IsVisibleSpotMultipleFilesInLine = true;
			}
			else if(targetApp.sTargetAppProc == "Reaper")
			{
				IsVisibleBringToForeground = true;
				IsVisibleFollowSessionFolder = true;
				IsVisibleSpotWithHandles = true;
				IsVisibleUseDescForRegionName = true;
				IsVisibleSpotMultipleFilesInLine = true;
			}
			else if(targetApp.sTargetAppProc == "ProTools")
			{
				IsVisibleBringToForeground = true;
				IsVisibleFollowSessionFolder = true;
				IsVisibleSpotWithHandles = true;
				IsVisibleUseDescForRegionName = true;
				IsVisibleSpotMultipleFilesInLine = true;
			}
			else if(targetApp.sTargetAppProc == "Logic Pro")
			{
				IsVisibleBringToForeground = true;
				IsVisibleFollowSessionFolder = false;
				IsVisibleSpotWithHandles = true;
				IsVisibleUseDescForRegionName = true;
				IsVisibleSpotMultipleFilesInLine = false;
			}
			else if(targetApp.sTargetAppProc == "Adobe Premiere Pro")
			{
				IsVisibleBringToForeground = true;
				IsVisibleFollowSessionFolder = true;
				IsVisibleSpotWithHandles = true;
				IsVisibleUseDescForRegionName = true;
				IsVisibleSpotMultipleFilesInLine = true;
			}
			else if(targetApp.sTargetAppProc == "Resolve")
			{
				IsVisibleBringToForeground = true;
				IsVisibleFollowSessionFolder = true;
				IsVisibleSpotWithHandles = true;
				IsVisibleUseDescForRegionName = true;
				IsVisibleSpotMultipleFilesInLine = false;
			}
			else if(targetApp.sTargetAppProc == "AvidMediaComposer")
			{
				IsVisibleBringToForeground = true;
				IsVisibleFollowSessionFolder = false;
				IsVisibleSpotWithHandles = false;
				IsVisibleUseDescForRegionName = false;
				IsVisibleSpotMultipleFilesInLine = false;
			}

			// Applied after the per-app choice, so at Lite or below these three stay hidden
			// whatever the app allows.
			if(Version <= VersionControl.Lite)
			{
				IsVisibleFollowSessionFolder = false;
				IsVisibleSpotWithHandles = false;
				IsVisibleSpotMultipleFilesInLine = false;
			}
		}

		/// <summary>
		/// The entry's Icon must be non-null, since its Length is read; an empty icon clears the
		/// selection.
		/// </summary>
		void UpdateSelectedTargetAppIcon(int idx)
		{
			TargetAppModel targetApp = GeneralDataService.TargetApps[idx];

			if(targetApp.Icon.Length > 0)
			{
				SelectedIcon = targetApp.Icon;
			}
			else
			{
				SelectedIcon = "";
			}
		}

		bool _IsVisiblePrimary = false;
		public bool IsVisiblePrimary
		{
			set { this.RaiseAndSetIfChanged(ref _IsVisiblePrimary, value); }
			get { return _IsVisiblePrimary; }
		}

		string _BringToForegroundToolTip = "Brings the Target App to the Foreground when Dragging Files.  TIP: Holding SHIFT will temporarily disable this function";
		public string BringToForegroundToolTip
		{
			get { return _BringToForegroundToolTip; }
		}

		public bool IsBringToForeground
		{
			set
			{
				this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsBringToForeground, value);
				elvezoOptions.Instance.SaveTargetAppOption();
			}
			get { return _TargetAppsOption.IsBringToForeground; }
		}

		public bool IsUseDescForRegionName
		{
			set
			{
				this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsUseDescriptionForRegionName, value);
				elvezoOptions.Instance.SaveTargetAppOption();
			}
			get { return _TargetAppsOption.IsUseDescriptionForRegionName; }
		}

		public bool IsFollowSessionFolder
		{
			set
			{
				// The old value is read before the write because RaiseAndSetIfChanged has already
				// replaced it by the time of the comparison.
				bool last = _TargetAppsOption.IsFollowSessionFolder;

				this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsFollowSessionFolder, value);

				// False only during UpdateFollowSessionFolder, when the value came from the info
				// strip, so it is not pushed back there.
				if(_isPropertyChanged)
				{
					Tools.InfoStripViewModel.Instance.UpdateFollowSessionFolder(value);
				}

				// Controls refresh and the save happen only on a real change, but the timers below
				// are started or stopped on every set.
				if(last != value)
				{
					ChangeControls("");
					elvezoOptions.Instance.SaveTargetAppOption();
				}

				if(value == true)
				{
					MainWindowViewModel.Instance.StartSessionTimers();
				}
				else
				{
					MainWindowViewModel.Instance.StopSessionTimers(false);
				}
			}
			get { return _TargetAppsOption.IsFollowSessionFolder; }
		}

		bool _isPropertyChanged = true;
		/// <summary>
		/// Entry point for the info strip to set this option without being notified of its own
		/// change.
		/// </summary>
		public void UpdateFollowSessionFolder(bool value)
		{
			_isPropertyChanged = false;
			IsFollowSessionFolder = value;
			_isPropertyChanged = true;
		}

		public bool IsSpotWithHandles
		{
			set
			{
				this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsSpotWithHandles, value);
				// False only inside UpdateValue, where the value came from the command bar; then
				// it is neither saved again nor sent back.
				if(_isCast)
				{
					Models.elvezoOptions.Instance.SaveTargetAppOption();
					elvezo.ViewModels.Tools.CommandBarViewModel.Instance.UpdateValue(value, this.IsSpotMultipleFilesInLine);
				}
			}
			get { return _TargetAppsOption.IsSpotWithHandles; }
		}

		public int IdxSpotWithHandles
		{
			set
			{
				this.RaiseAndSetIfChanged(ref _TargetAppsOption.IdxSpotWithHandles, value);
				elvezoOptions.Instance.SaveTargetAppOption();
			}
			get { return _TargetAppsOption.IdxSpotWithHandles; }
		}

		public bool IsSpotMultipleFilesInLine
		{
			set
			{
				this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsSpotMultipleFilesInLine, value);
				if(_isCast)
				{
					Models.elvezoOptions.Instance.SaveTargetAppOption();
					elvezo.ViewModels.Tools.CommandBarViewModel.Instance.UpdateValue(this.IsSpotWithHandles, value);
				}
			}
			get { return _TargetAppsOption.IsSpotMultipleFilesInLine; }
		}

		bool _isCast = true;
		/// <summary>
		/// Each value is set to its opposite and then to itself, because RaiseAndSetIfChanged
		/// raises nothing when the value is unchanged; the double set makes sure bound views get a
		/// notification. Example: true is set as false, then true, giving two notifications and the
		/// same stored value.
		/// </summary>
		internal void UpdateValue(bool isSpotWithHandles, bool isSpotMultipleFilesInLine)
		{
			_isCast = false;
			this.IsSpotWithHandles = !isSpotWithHandles;
			this.IsSpotWithHandles = isSpotWithHandles;

			this.IsSpotMultipleFilesInLine = !isSpotMultipleFilesInLine;
			this.IsSpotMultipleFilesInLine = isSpotMultipleFilesInLine;
			_isCast = true;
		}

		/// <summary>
		/// The stored value is the full path, but the getter returns only the file name for
		/// display, e.g. a stored "C:\Apps\Editor.exe" reads as "Editor"; null or empty reads as
		/// "(not set)".
		/// </summary>
		public string PrimaryWaveEditorPath
		{
			set
			{
				this.RaiseAndSetIfChanged(ref _TargetAppsOption.PrimaryWaveEditorPath, value);
				elvezoOptions.Instance.SaveTargetAppOption();
				// Keeps the tooltip in step, showing the full path that the getter shortens.
				ChangeToolTips();
			}
			get
			{
				if(_TargetAppsOption.PrimaryWaveEditorPath == null || _TargetAppsOption.PrimaryWaveEditorPath.Length == 0)
				{
					return "(not set)";
				}

				return System.IO.Path.GetFileNameWithoutExtension(_TargetAppsOption.PrimaryWaveEditorPath);
			}
		}

		public string SecondaryWaveEditorPath
		{
			set
			{
				this.RaiseAndSetIfChanged(ref _TargetAppsOption.SecondaryWaveEditorPath, value);
				elvezoOptions.Instance.SaveTargetAppOption();
				ChangeToolTips();
			}
			get
			{
				if(_TargetAppsOption.SecondaryWaveEditorPath == null || _TargetAppsOption.SecondaryWaveEditorPath.Length == 0)
				{
					return "(not set)";
				}

				return System.IO.Path.GetFileNameWithoutExtension(_TargetAppsOption.SecondaryWaveEditorPath);
			}
		}

		public bool IsEnableDnDApp
		{
			set { this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsEnableDnDApp, value); }
			get { return _TargetAppsOption.IsEnableDnDApp; }
		}

		bool _IsVisibleDnDApp = true;
		public bool IsVisibleDnDApp
		{
			set { this.RaiseAndSetIfChanged(ref _IsVisibleDnDApp, value); }
			get { return _IsVisibleDnDApp; }
		}

		/// <summary>
		/// Shown as a bare file name or "(not set)", like the editor paths; the full path appears
		/// only in DnDApplicationToolTip.
		/// </summary>
		public string DnDApplicationPath
		{
			set
			{
				this.RaiseAndSetIfChanged(ref _TargetAppsOption.DnDApplicationPath, value);
				elvezoOptions.Instance.SaveTargetAppOption();
				ChangeToolTips();
			}
			get
			{
				if(_TargetAppsOption.DnDApplicationPath == null ||
					_TargetAppsOption.DnDApplicationPath.Length == 0)
				{
					return "(not set)";
				}

				return System.IO.Path.GetFileNameWithoutExtension(_TargetAppsOption.DnDApplicationPath);
			}
		}

		string _PrimaryWaveEditorToolTip = ToolTipService.Instance.PrimaryWaveEditoDefaultToolTip;
		public string PrimaryWaveEditorToolTip
		{
			set { this.RaiseAndSetIfChanged(ref _PrimaryWaveEditorToolTip, value); }
			get { return _PrimaryWaveEditorToolTip; }
		}

		string _SecondaryWaveEditorToolTip = ToolTipService.Instance.SecondaryWaveEditorDefaultToolTip;
		public string SecondaryWaveEditorToolTip
		{
			set { this.RaiseAndSetIfChanged(ref _SecondaryWaveEditorToolTip, value); }
			get { return _SecondaryWaveEditorToolTip; }
		}

		string _DnDApplicationToolTip = ToolTipService.Instance.DnDApplicationDefaultToolTip;
		public string DnDApplicationToolTip
		{
			set { this.RaiseAndSetIfChanged(ref _DnDApplicationToolTip, value); }
			get { return _DnDApplicationToolTip; }
		}

		/// <summary>
		/// Each tooltip shows the full stored path when one is set, or otherwise the default text
		/// from ToolTipService.
		/// </summary>
		private void ChangeToolTips()
		{
			if(_TargetAppsOption.PrimaryWaveEditorPath != null &&
						_TargetAppsOption.PrimaryWaveEditorPath.Length > 0)
			{
				PrimaryWaveEditorToolTip = _TargetAppsOption.PrimaryWaveEditorPath;
			}
			else
			{
				PrimaryWaveEditorToolTip = ToolTipService.Instance.PrimaryWaveEditoDefaultToolTip;
			}

			if(_TargetAppsOption.SecondaryWaveEditorPath != null &&
						_TargetAppsOption.SecondaryWaveEditorPath.Length > 0)
			{
				SecondaryWaveEditorToolTip = _TargetAppsOption.SecondaryWaveEditorPath;
			}
			else
			{
				SecondaryWaveEditorToolTip = ToolTipService.Instance.SecondaryWaveEditorDefaultToolTip;
			}

			if(_TargetAppsOption.DnDApplicationPath != null &&
						_TargetAppsOption.DnDApplicationPath.Length > 0)
			{
				DnDApplicationToolTip = _TargetAppsOption.DnDApplicationPath;
			}
			else
			{
				DnDApplicationToolTip = ToolTipService.Instance.DnDApplicationDefaultToolTip;
			}

		}


		bool _IsRunningTargetApp = false;
		public bool IsRunningTargetApp
		{
			set { this.RaiseAndSetIfChanged(ref _IsRunningTargetApp, value); }
			get { return _IsRunningTargetApp; }
		}

		public ICommand PrimaryWaveEditorCommand { get; }
		private async void OnPrimaryWaveEditor()
		{
			// An empty result leaves the stored path as it was; only a non-empty path replaces it.
			string fname = Permission.Permission.GetAppFilePath();
			if(fname.Length > 0)
			{
				PrimaryWaveEditorPath = fname;
			}
		}

		public ICommand SecondaryWaveEditorCommand { get; }
		private async void OnSecondaryWaveEditor()
		{
			string fname = Permission.Permission.GetAppFilePath();
			if(fname.Length > 0)
			{
				SecondaryWaveEditorPath = fname;
			}
		}

		public ICommand DnDApplicationCommand { get; }
		private async void OnDnDApplicationCommand()
		{
			string fname = Permission.Permission.GetAppFilePath();
			if(fname.Length > 0)
			{
				DnDApplicationPath = fname;
			}
		}

		public ICommand RemovePrimaryCommand { get; }
		private void OnRemovePrimary()
		{
			// An empty path makes the getter read "(not set)" and puts the default tooltip back.
			PrimaryWaveEditorPath = "";
			ChangeToolTips();
		}

		public ICommand RemoveSecondaryCommand { get; }
		private void OnRemoveSecondary()
		{
			SecondaryWaveEditorPath = "";
			ChangeToolTips();
		}

		public ICommand RemoveDnDCommand { get; }
		private void OnRemoveDnD()
		{
			DnDApplicationPath = "";
			ChangeToolTips();
		}

	}
}

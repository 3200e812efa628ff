/*
 * Backs the target-apps options page: each setting lives in the TargetAppsOption object taken from
 * elvezoOptions.Instance, and the setters here write into it by ref and then call
 * SaveTargetAppOption. Changing the primary or secondary app, the follow-session flag or the
 * legacy-spotting flag runs ChangeControls and ShowHideControl. Those two recompute the visibility
 * and enabled flags the view binds to, based on which app is selected, which target apps are
 * running and the licence Version. They also push state out to InfoStripViewModel,
 * CommandBarViewModel, OptionsView and the session timers in MainWindowViewModel. Two flags,
 * _isPropertyChanged and _isCast, suppress the echo back to those other view models when they are
 * the source of a change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

using Avalonia;
using Avalonia.Controls;

using elvezo.Models;
using elvezo.Models.Options;

using elvezo.MenuBinding;

using elvezo.ViewModels.Tools;

using elvezo.Views.Dialogs;
using elvezo.Views.Documents;

using elvezo.Model;
using elvezo.Model.Enum;

using elvezo.Helper;

using elvezo.Permission;

using ReactiveUI;


namespace elvezo.ViewModels.Options;

/// <summary>
/// Single shared instance reached through Instance; any property change on it sets IsDirty.
/// </summary>
public class TargetAppsOptionViewModel : ReactiveObject
{
	/// <summary>
	/// Backing store for the lazily created singleton.
	/// </summary>
	private static TargetAppsOptionViewModel? _Inst;
	/// <summary>
	/// Captured from the main window when this object is built; only UpdateVersion changes it
	/// afterwards.
	/// </summary>
	private VersionControl _Version = MainWindowViewModel.Instance.Version;
	public static TargetAppsOptionViewModel Instance
	{
		get
		{
			// The instance is created on first access. Field initializers read
			// MainWindowViewModel.Instance and elvezoOptions.Instance at that point, so those
			// must already exist.
			if (_Inst == null)
			{
				_Inst = new TargetAppsOptionViewModel();
			}
			return _Inst;
		}
	}

	public VersionControl Version
	{
		get => _Version;
		set => this.RaiseAndSetIfChanged(ref _Version, value);
	}

	/// <summary>
	/// Subscribed in the constructor. Every PropertyChanged raised by this object, including
	/// visibility flags and tooltips, marks the page as dirty.
	/// </summary>
	private void TargetAppsOptionViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		IsDirty = true;
	}
	/// <summary>
	/// Set by the PropertyChanged handler and never cleared here.
	/// </summary>
	public bool IsDirty = false;

	/// <summary>
	/// Set to true only by ChangeControls("view"); nothing in this class resets it.
	/// </summary>
	public bool IsFromView;

	/// <summary>
	/// Returns a new list on every read, so changes made to the result do not reach
	/// GeneralDataService.TargetApps.
	/// </summary>
	public List<TargetAppModel?> TargetApps
	{
		get => new List<TargetAppModel?>(GeneralDataService.TargetApps);
	}

	/// <summary>
	/// Holder of the persisted target-app settings; the properties below read from it and pass its
	/// fields by ref to RaiseAndSetIfChanged.
	/// </summary>
	private TargetAppsOption _TargetAppsOption = elvezoOptions.Instance.TargetAppsOption;

	private bool _IsVisibleBringToForeground = true;
	public bool IsVisibleBringToForeground
	{
		get => _IsVisibleBringToForeground;
		set => this.RaiseAndSetIfChanged(ref _IsVisibleBringToForeground, value);
	}

	private bool _IsVisibleUseDescForRegionName = true;
	public bool IsVisibleUseDescForRegionName
	{
		get => _IsVisibleUseDescForRegionName;
		set => this.RaiseAndSetIfChanged(ref _IsVisibleUseDescForRegionName, value);
	}

	private bool _IsVisibleUseLegacySpotting = true;
	public bool IsVisibleUseLegacySpotting
	{
		get => _IsVisibleUseLegacySpotting;
		set => this.RaiseAndSetIfChanged(ref _IsVisibleUseLegacySpotting, value);
	}

	private bool _IsVisibleFollowSessionFolder = true;
	public bool IsVisibleFollowSessionFolder
	{
		get => _IsVisibleFollowSessionFolder;
		set
		{
			this.RaiseAndSetIfChanged(ref _IsVisibleFollowSessionFolder, value);
			// Forwarded on every set, even when RaiseAndSetIfChanged found the value unchanged, so
			// the info strip always follows the last value written.
			InfoStripViewModel.Instance.VisibleFollowSessionFolder(value);
		}
	}

	private bool _IsEnabledFollowSessionFolder = true;
	public bool IsEnabledFollowSessionFolder
	{
		get => _IsEnabledFollowSessionFolder;
		set => this.RaiseAndSetIfChanged(ref _IsEnabledFollowSessionFolder, value);
	}

	private bool _IsVisibleSpotWithHandles = true;
	public bool IsVisibleSpotWithHandles
	{
		get => _IsVisibleSpotWithHandles;
		set => this.RaiseAndSetIfChanged(ref _IsVisibleSpotWithHandles, value);
	}

	private bool _IsVisibleSpotMultipleFilesInLine = true;
	public bool IsVisibleSpotMultipleFilesInLine
	{
		get => _IsVisibleSpotMultipleFilesInLine;
		set => this.RaiseAndSetIfChanged(ref _IsVisibleSpotMultipleFilesInLine, value);
	}

	private string _SelectedIcon = "";
	public string SelectedIcon
	{
		get => _SelectedIcon;
		set => this.RaiseAndSetIfChanged(ref _SelectedIcon, value);
	}

	private string _CurrentTargetName = "";
	public string CurrentTargetName
	{
		get => _CurrentTargetName;
		set => this.RaiseAndSetIfChanged(ref _CurrentTargetName, value);
	}

	private string _CurrentProjectName = "(none)";
	public string CurrentProjectName
	{
		get => _CurrentProjectName;
		set => this.RaiseAndSetIfChanged(ref _CurrentProjectName, value);
	}

	private string? _CurrentProjectPath;
	public string? CurrentProjectPath
	{
		get => _CurrentProjectPath;
		set => this.RaiseAndSetIfChanged(ref _CurrentProjectPath, value);
	}

	/// <summary>
	/// Index 0 means no primary app is chosen; ChangeControls and ShowHideControl treat it as that
	/// case.
	/// </summary>
	public int IdxPrimaryDAW
	{
		get => _TargetAppsOption.IdxPrimaryDAW;
		set
		{
			// Order matters: the field is written first, so ChangeControls("primary") and the save
			// both see the new index, and session timers restart only when following the session
			// folder.
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.IdxPrimaryDAW, value);
			ChangeControls("primary");
			elvezoOptions.Instance.SaveTargetAppOption();
			if (IsFollowSessionFolder)
			{
				MainWindowViewModel.Instance.StartSessionTimers();
			}
		}
	}

	/// <summary>
	/// Index into GeneralDataService.TargetApps for the fallback app; it is only used by
	/// ChangeControls when a primary app is also chosen.
	/// </summary>
	public int IdxSecondaryDAW
	{
		get => _TargetAppsOption.IdxSecondaryDAW;
		set
		{
			// Unlike the primary setter, this saves before ChangeControls("secondary"), which
			// skips the primary-app block.
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.IdxSecondaryDAW, value);
			elvezoOptions.Instance.SaveTargetAppOption();
			ChangeControls("secondary");

			if (IsFollowSessionFolder)
			{
				MainWindowViewModel.Instance.StartSessionTimers();
			}
		}
	}

	/// <summary>
	/// True when no target app is chosen or running; ChangeControls sets it at the end of each run.
	/// </summary>
	private bool _IsVisibleDnDApp = true;
	public bool IsVisibleDnDApp
	{
		get => _IsVisibleDnDApp;
		set => this.RaiseAndSetIfChanged(ref _IsVisibleDnDApp, value);
	}

	/// <summary>
	/// Check Pro Tools version and auto-set legacy spotting for old versions.
	/// Returns true if OK, false if auto-changed and user should re-spot.
	/// </summary>
	private bool _ptVersionChecked = false;

	/// <summary>
	/// Runs its detection once a result has been reached. If no version string is found, or an
	/// exception is thrown, the flag stays false and the next call tries again.
	/// </summary>
	public bool CheckProToolsVersion()
	{
		if (_ptVersionChecked) return true;

		try
		{
			// Filled from the running process first, then from the build date of the installed app
			// if no process was found.
			string version = "";

			// Step 1: Try running process (fastest)
			var ptProc = System.Diagnostics.Process
				.GetProcesses()
				.FirstOrDefault(p => p.ProcessName.Contains("Pro Tools", StringComparison.OrdinalIgnoreCase)
				                  || p.ProcessName.Contains("ProTools", StringComparison.OrdinalIgnoreCase));
			if (ptProc != null)
			{
				// Reading MainModule can throw for processes the caller may not inspect; that
				// lands in the catch below and the method returns true.
				var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(ptProc.MainModule!.FileName);
				version = info.ProductVersion ?? info.FileVersion ?? "";
			}

			// Step 2: Fallback — read Date Modified from app bundle / exe (cross-platform)
			if (version == "")
			{
				string ptPath = Utils.GetProToolsPath();
				if (!string.IsNullOrEmpty(ptPath))
				{
					// The build-date fallback yields a string formatted "yyyy.MM.dd", so below its
					// year acts as the major and its month as the minor.
					var buildDate = Utils.GetBuildDate(ptPath);
					version = buildDate.HasValue ? buildDate.Value.ToString("yyyy.MM.dd") : null;
				}
			}

			// No version found: spotting goes ahead unchanged and _ptVersionChecked stays false.
			if (string.IsNullOrEmpty(version)) return true;

			Utils.DeepLogWrite("Pro Tools: v" + version);

			// Parse "2025.06.0.99" or "2019.6.0.447"
			var parts = version.Split('.');
			// A string that does not parse leaves the legacy settings as they are but still sets
			// _ptVersionChecked at the end.
			if (parts.Length >= 2 && int.TryParse(parts[0], out int verMajor) && int.TryParse(parts[1], out int verMinor))
			{
				// Normalize: "23.x" → 2023, "24.x" → 2024, "25.x" → 2025
				if (verMajor < 100) verMajor += 2000;

				// Example: "23.4.0" gives major 23, normalised to 2023, which is below 2025, so
				// legacy is forced. "2025.06.0.99" gives 2025 and minor 6, which passes.
				if (verMajor < 2025 || (verMajor == 2025 && verMinor < 6))
				{
					// Pro Tools < 2025.06: SDK spotting broken, force legacy
					IsUseLegacySpotting = true;
					// Disabling the toggle stops the user from switching legacy spotting back off
					// while this old version is detected.
					IsEnabledLegacySpotting = false;
					_ptVersionChecked = true;
					Utils.DeepLogWrite("Pro Tools v" + version + " < 2025.06: Forcing legacy spotting");
					Utils.ShowMessage(
						LogEventType.Warning,
						"Pro Tools v" + version + " is too old for SDK Spotting:",
						"Legacy Spotting mode has been enabled automatically. " +
						"Update to Pro Tools 2025.06 or newer for SDK Spotting support. " +
						"Press 'S' again to spot."
					);
					return false; // Blocked — user should re-spot
				}

				// Pro Tools v2025.06+ — allow user to switch back to SDK
				IsEnabledLegacySpotting = true;
			}

			// Reached both after a passing version and after an unparsable one; later calls then
			// return true at once.
			_ptVersionChecked = true;
		}
		catch (Exception ex)
		{
			Utils.DeepLogWrite("Failed to get Pro Tools version: " + ex.Message);
		}

		return true; // OK to proceed
	}

	/// <summary>
	/// from selects which half runs: "primary" skips the secondary block, "secondary" skips the
	/// primary block, and "" or "view" runs both. "view" also sets IsFromView.
	/// </summary>
	public void ChangeControls(string from = "")
	{
		if (from == "view")
		{
			IsFromView = true;
		}

		// Both running states are read once here and used by every branch below.
		bool isRunningPrimaryApp = MainWindowViewModel.Instance.IsTargetAppRunning((int)FormatSpotType.primary);
		bool isRunningSecondaryApp = MainWindowViewModel.Instance.IsTargetAppRunning((int)FormatSpotType.secondary);

		// is not secondary
		if (from != "secondary")
		{
			// A chosen primary app sets IsRunningTargetApp from its own running state.
			// IsVisiblePrimary follows IsFollowSessionFolder.
			if (IdxPrimaryDAW > 0)
			{
				TargetAppModel primaryApp = MainWindowViewModel.Instance.GetTargetApp((int)FormatSpotType.primary);
				IsRunningTargetApp = isRunningPrimaryApp;
				IsVisiblePrimary = IsFollowSessionFolder;

				// is running
				if (isRunningPrimaryApp)
				{
					UpdateSelectedTargetAppIcon(IdxPrimaryDAW);

					if (OptionsView.Instance != null)
					{
						// OptionsView.Instance is null while the options window is not open, so
						// the icon is only pushed when there is a view.
						OptionsView.Instance.ChangeTargetAppIcon(primaryApp.Icon);
					}
				}
			}
			else
			{
				// No primary app: clears the name and hides the primary section.
				IsVisiblePrimary = false;
				CurrentTargetName = "";
			}
		}

		// Always runs regardless of from, so the command bar and the option visibility follow the
		// primary app even after a secondary-only change.
		CommandBarViewModel.Instance.OnSelectedTargetApp(IdxPrimaryDAW);
		ShowHideControl(IdxPrimaryDAW);

		// is not primary
		if (from != "primary")
		{
			if (IdxPrimaryDAW > 0)
			{
				// The secondary app is only considered when a primary app is also chosen.
				if (IdxSecondaryDAW > 0)
				{
					TargetAppModel secondaryApp = MainWindowViewModel.Instance.GetTargetApp((int)FormatSpotType.secondary);
					// A running primary takes priority; the secondary's running state is used only
					// when the primary is not running.
					if (!isRunningPrimaryApp)
					{
						IsRunningTargetApp = isRunningSecondaryApp;
					}

					// is secondary only
					if (!isRunningPrimaryApp && isRunningSecondaryApp)
					{
						// Only when the secondary alone is running does it override the control
						// visibility and icon that were just set for the primary.
						ShowHideControl(IdxSecondaryDAW);
						UpdateSelectedTargetAppIcon(IdxSecondaryDAW);

						if (OptionsView.Instance != null)
						{
							OptionsView.Instance.ChangeTargetAppIcon(secondaryApp.Icon);
						}
					}
				}
			}
		}

		// Parsed as IdxPrimaryDAW == 0 || (!primaryRunning && !secondaryRunning). For example, a
		// chosen primary with neither app running shows the drag-and-drop app option.
		if (IdxPrimaryDAW == 0 || !isRunningPrimaryApp && !isRunningSecondaryApp)
		{
			IsVisibleDnDApp = true;
			return;
		}

		// Reached only when a primary is chosen and at least one app is running, so the
		// drag-and-drop app option is hidden.
		if (isRunningPrimaryApp || isRunningSecondaryApp)
		{
			IsVisibleDnDApp = false;
		}
	}

	/// <summary>
	/// Applies a new licence level and recomputes visibility, so the restrictions at the end of
	/// ShowHideControl take effect.
	/// </summary>
	public void UpdateVersion(VersionControl version)
	{
		Version = version;
		ShowHideControl(_TargetAppsOption.IdxPrimaryDAW);
	}

	/// <summary>
	/// idx indexes GeneralDataService.TargetApps directly, so it must be within that list. Each
	/// call first re-enables follow-session-folder. It then matches the app's process name against
	/// a fixed set of names. A name outside that set leaves the visibility flags as the previous
	/// call left them.
	/// </summary>
	private void ShowHideControl(int idx)
	{
		IsEnabledFollowSessionFolder = true;
		TargetAppModel primaryApp = GeneralDataService.TargetApps[idx];
		if (primaryApp.sTargetAppProc == "none")
		{
			IsVisibleBringToForeground = false;
			IsVisibleFollowSessionFolder = false;
			IsVisibleSpotWithHandles = false;
			IsVisibleUseDescForRegionName = false;
			IsVisibleUseLegacySpotting = false;
			IsVisibleSpotMultipleFilesInLine = false;
		}

		if (primaryApp.sTargetAppProc == "Nuendo" || primaryApp.sTargetAppProc == "Cubase")
		{
			IsVisibleBringToForeground = true;
			IsVisibleFollowSessionFolder = true;
			IsVisibleSpotWithHandles = true;
			IsVisibleUseDescForRegionName = true;
			IsVisibleUseLegacySpotting = false;
			IsVisibleSpotMultipleFilesInLine = true;
		}
		else if (primaryApp.sTargetAppProc == "Reaper")
		{
			IsVisibleBringToForeground = true;
			IsVisibleFollowSessionFolder = true;
			IsVisibleSpotWithHandles = true;
			IsVisibleUseDescForRegionName = true;
			IsVisibleUseLegacySpotting = false;
			IsVisibleSpotMultipleFilesInLine = true;
		}
		else if (primaryApp.sTargetAppProc == "ProTools")
		{
			IsVisibleBringToForeground = true;
			IsVisibleFollowSessionFolder = true;
			IsVisibleSpotWithHandles = true;
			IsVisibleUseDescForRegionName = true;
			IsVisibleUseLegacySpotting = true;
			IsVisibleSpotMultipleFilesInLine = true;
			// This app shows the legacy option. Without legacy spotting, following the session
			// folder is forced on and locked, matching what the IsUseLegacySpotting setter does.
			if (_TargetAppsOption.IsUseLegacySpotting)
			{
				IsEnabledFollowSessionFolder = true;
			}
			else
			{
				IsFollowSessionFolder = true;
				IsEnabledFollowSessionFolder = false;
			}
		}
		else if (primaryApp.sTargetAppProc == "Logic Pro")
		{
			IsVisibleBringToForeground = true;
			IsVisibleFollowSessionFolder = false;
			IsVisibleSpotWithHandles = true;
			IsVisibleUseDescForRegionName = true;
			IsVisibleUseLegacySpotting = false;
			IsVisibleSpotMultipleFilesInLine = false;
		}
		else if (primaryApp.sTargetAppProc == "Adobe Premiere Pro")
		{
			IsVisibleBringToForeground = true;
			IsVisibleFollowSessionFolder = true;
			IsVisibleSpotWithHandles = true;
			IsVisibleUseDescForRegionName = true;
			IsVisibleUseLegacySpotting = false;
			IsVisibleSpotMultipleFilesInLine = true;
		}
		else if (primaryApp.sTargetAppProc == "Resolve")
		{
			IsVisibleBringToForeground = true;
			IsVisibleFollowSessionFolder = true;
			IsVisibleSpotWithHandles = true;
			IsVisibleUseDescForRegionName = true;
			IsVisibleUseLegacySpotting = false;
			IsVisibleSpotMultipleFilesInLine = false;
		}
		else if (primaryApp.sTargetAppProc == "AvidMediaComposer")
		{
			IsVisibleBringToForeground = true;
			IsVisibleFollowSessionFolder = false;
			IsVisibleSpotWithHandles = false;
			IsVisibleUseDescForRegionName = false;
			IsVisibleUseLegacySpotting = false;
			IsVisibleSpotMultipleFilesInLine = false;
		}

		// Checked last so it overrides every app branch above: at or below Prime, these options
		// are hidden and legacy spotting is forced on and locked.
		if (Version <= VersionControl.Prime)
		{
			IsVisibleFollowSessionFolder = false;
			IsVisibleSpotWithHandles = false;
			IsVisibleSpotMultipleFilesInLine = false;
			IsUseLegacySpotting = true;
			IsEnabledLegacySpotting = false;
		}
	}

	/// <summary>
	/// Same indexing rule as ShowHideControl; an app with an empty icon clears the selection.
	/// </summary>
	private void UpdateSelectedTargetAppIcon(int idx)
	{
		TargetAppModel primaryApp = GeneralDataService.TargetApps[idx];
		if (primaryApp.Icon.Length > 0)
		{
			SelectedIcon = primaryApp.Icon;
		}
		else
		{
			SelectedIcon = "";
		}
	}

	/// <summary>
	/// Set by ChangeControls from IsFollowSessionFolder when a primary app is chosen.
	/// </summary>
	private bool _IsVisiblePrimary = false;
	public bool IsVisiblePrimary
	{
		get => _IsVisiblePrimary;
		set => this.RaiseAndSetIfChanged(ref _IsVisiblePrimary, value);
	}

	/// <summary>
	/// Read-only text; there is no setter, so it never raises a change.
	/// </summary>
	private string _BringToForegroundToolTip = "Brings the Target App to the Foreground when Dragging Files.  TIP: Holding SHIFT will temporarily disable this function";
	public string BringToForegroundToolTip
	{
		get => _BringToForegroundToolTip;
	}

	/// <summary>
	/// Persisted on every set.
	/// </summary>
	public bool IsBringToForeground
	{
		get => _TargetAppsOption.IsBringToForeground;
		set
		{
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsBringToForeground, value);
			elvezoOptions.Instance.SaveTargetAppOption();
		}
	}

	public bool IsUseDescForRegionName
	{
		get => _TargetAppsOption.IsUseDescriptionForRegionName;
		set
		{
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsUseDescriptionForRegionName, value);
			elvezoOptions.Instance.SaveTargetAppOption();

		}
	}

	private bool _IsEnabledLegacySpotting = true;
	public bool IsEnabledLegacySpotting
	{
		get => _IsEnabledLegacySpotting;
		set => this.RaiseAndSetIfChanged(ref _IsEnabledLegacySpotting, value);
	}

	/// <summary>
	/// isChange is computed before the write, because afterwards the field already holds the new
	/// value.
	/// </summary>
	public bool IsUseLegacySpotting
	{
		get => _TargetAppsOption.IsUseLegacySpotting;
		set
		{
			bool isChange = _TargetAppsOption.IsUseLegacySpotting != value;
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsUseLegacySpotting, value);
			elvezoOptions.Instance.SaveTargetAppOption();

			// Switching legacy on unlocks follow-session-folder and starts or stops the timers to
			// match its current value.
			if (isChange && value)
			{
				IsEnabledFollowSessionFolder = true;
				if (IsFollowSessionFolder == true)
				{
					MainWindowViewModel.Instance.StartSessionTimers();
				}
				else
				{
					MainWindowViewModel.Instance.StopSessionTimers();
				}
			}
			else if (isChange && !value)
			{
				// Switching legacy off forces follow-session-folder on and locks it. That setter
				// already starts the timers; this line starts them again.
				IsFollowSessionFolder = true;
				IsEnabledFollowSessionFolder = false;
				MainWindowViewModel.Instance.StartSessionTimers();
			}
		}
	}

	/// <summary>
	/// False only during UpdateFollowSessionFolder, so a change that came from the info strip is
	/// not sent back to it.
	/// </summary>
	private bool _isPropertyChanged = true;
	public bool IsFollowSessionFolder
	{
		get => _TargetAppsOption.IsFollowSessionFolder;
		set
		{
			// Kept so ChangeControls and the save run only on a real change.
			bool old = _TargetAppsOption.IsFollowSessionFolder;
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsFollowSessionFolder, value);

			// Note: Updates the tick from the menu/keyboard
			if (_isPropertyChanged)
			{
				InfoStripViewModel.Instance.UpdateFollowSessionFolder(value);
			}

			if (old != value)
			{
				ChangeControls("");
				elvezoOptions.Instance.SaveTargetAppOption();
			}

			// Timers are started or stopped on every set, even when the value did not change.
			if (value)
			{
				MainWindowViewModel.Instance.StartSessionTimers();
			}
			else
			{
				MainWindowViewModel.Instance.StopSessionTimers();
			}
		}
	}

	/// <summary>
	/// Entry point for the info strip, menu or keyboard. It sets the value without echoing back to
	/// InfoStripViewModel; the flag is restored afterwards.
	/// </summary>
	public void UpdateFollowSessionFolder(bool value)
	{
		_isPropertyChanged = false;
		IsFollowSessionFolder = value;
		_isPropertyChanged = true;
	}


	/// <summary>
	/// When set from this page (_isCast true), the value is saved and both spot flags are pushed to
	/// the command bar.
	/// </summary>
	public bool IsSpotWithHandles
	{
		get => _TargetAppsOption.IsSpotWithHandles;
		set
		{
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsSpotWithHandles, value);
			if (_isCast)
			{
				elvezoOptions.Instance.SaveTargetAppOption();
				CommandBarViewModel.Instance.UpdateValue(value, IsSpotMultipleFilesInLine);
			}
		}
	}

	/// <summary>
	/// Persisted on every set.
	/// </summary>
	public int IdxSpotWithHandles
	{
		get => _TargetAppsOption.IdxSpotWithHandles;
		set
		{
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.IdxSpotWithHandles, value);
			elvezoOptions.Instance.SaveTargetAppOption();
		}
	}

	/// <summary>
	/// Mirrors IsSpotWithHandles: it saves and updates the command bar only when _isCast is true.
	/// </summary>
	public bool IsSpotMultipleFilesInLine
	{
		get => _TargetAppsOption.IsSpotMultipleFilesInLine;
		set
		{
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsSpotMultipleFilesInLine, value);
			if (_isCast)
			{
				elvezoOptions.Instance.SaveTargetAppOption();
				CommandBarViewModel.Instance.UpdateValue(IsSpotWithHandles, value);
			}
		}
	}

	/// <summary>
	/// False only inside UpdateValue, so values coming from the command bar are neither saved nor
	/// sent back to it.
	/// </summary>
	private bool _isCast = true;
	/// <summary>
	/// Each property is set to the opposite value and then back, so RaiseAndSetIfChanged fires even
	/// when the incoming value equals the current one. For example, current true and incoming true
	/// give true→false→true, which raises two notifications and lets the bound controls refresh.
	/// </summary>
	internal void UpdateValue(bool isSpotWithHandles, bool isSpotMultipleFilesInLine)
	{
		_isCast = false;
		IsSpotWithHandles = !isSpotWithHandles;
		IsSpotWithHandles = isSpotWithHandles;
		IsSpotMultipleFilesInLine = !isSpotMultipleFilesInLine;
		IsSpotMultipleFilesInLine = isSpotMultipleFilesInLine;
		_isCast = true;
	}

	/// <summary>
	/// The getter shows only the file name without extension, or "(not set)" for null or empty,
	/// while the setter stores the full path. For example, a path to "Editor.exe" displays as
	/// "Editor".
	/// </summary>
	public string PrimaryWaveEditorPath
	{
		get
		{
			if (_TargetAppsOption.PrimaryWaveEditorPath == null || _TargetAppsOption.PrimaryWaveEditorPath.Length == 0)
			{
				return "(not set)";
			}
			return System.IO.Path.GetFileNameWithoutExtension(_TargetAppsOption.PrimaryWaveEditorPath);
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.PrimaryWaveEditorPath, value);
			elvezoOptions.Instance.SaveTargetAppOption();
			ChangeToolTips();
		}
	}

	/// <summary>
	/// Same display and store rules as PrimaryWaveEditorPath.
	/// </summary>
	public string SecondaryWaveEditorPath
	{
		get
		{
			if (_TargetAppsOption.SecondaryWaveEditorPath == null || _TargetAppsOption.SecondaryWaveEditorPath.Length == 0)
			{
				return "(not set)";
			}
			return System.IO.Path.GetFileNameWithoutExtension(_TargetAppsOption.SecondaryWaveEditorPath);
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.SecondaryWaveEditorPath, value);
			elvezoOptions.Instance.SaveTargetAppOption();
			ChangeToolTips();
		}
	}

	public bool IsEnableDnDApp
	{
		get => _TargetAppsOption.IsEnableDnDApp;
		set => this.RaiseAndSetIfChanged(ref _TargetAppsOption.IsEnableDnDApp, value);
	}

	/// <summary>
	/// Same display and store rules as the wave-editor paths; clearing it shows "(not set)".
	/// </summary>
	public string DnDApplicationPath
	{
		get
		{
			if (_TargetAppsOption.DnDApplicationPath == null || _TargetAppsOption.DnDApplicationPath.Length == 0)
			{
				return "(not set)";
			}
			return System.IO.Path.GetFileNameWithoutExtension(_TargetAppsOption.DnDApplicationPath);
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _TargetAppsOption.DnDApplicationPath, value);
			elvezoOptions.Instance.SaveTargetAppOption();
			ChangeToolTips();
		}
	}

	/// <summary>
	/// Defaults come from ToolTipService. ChangeToolTips replaces them with the full stored path
	/// when one is set.
	/// </summary>
	private string _PrimaryWaveEditorToolTip = ToolTipService.Instance.PrimaryWaveEditoDefaultToolTip;
	public string PrimaryWaveEditorToolTip
	{
		get => _PrimaryWaveEditorToolTip;
		set => this.RaiseAndSetIfChanged(ref _PrimaryWaveEditorToolTip, value);
	}

	private string _SecondaryWaveEditorToolTip = ToolTipService.Instance.SecondaryWaveEditorDefaultToolTip;
	public string SecondaryWaveEditorToolTip
	{
		get => _SecondaryWaveEditorToolTip;
		set => this.RaiseAndSetIfChanged(ref _SecondaryWaveEditorToolTip, value);
	}

	private string _DnDApplicationToolTip = ToolTipService.Instance.DnDApplicationDefaultToolTip;
	public string DnDApplicationToolTip
	{
		get => _DnDApplicationToolTip;
		set => this.RaiseAndSetIfChanged(ref _DnDApplicationToolTip, value);
	}

	/// <summary>
	/// Set by ChangeControls: the primary app's state, or the secondary's when the primary is not
	/// running.
	/// </summary>
	private Boolean _IsRunningTargetApp = false;
	public Boolean IsRunningTargetApp
	{
		get => _IsRunningTargetApp;
		set => this.RaiseAndSetIfChanged(ref _IsRunningTargetApp, value);
	}

	public ICommand PrimaryWaveEditorCommand { get; }
	public ICommand SecondaryWaveEditorCommand { get; }
	public ICommand DnDApplicationCommand { get; }

	public ICommand RemovePrimaryCommand { get; }
	public ICommand RemoveSecondaryCommand { get; }
	public ICommand RemoveDnDCommand { get; }
	
	/// <summary>
	/// ChangeToolTips runs before the PropertyChanged subscription, so the initial tooltip updates
	/// do not mark the page dirty.
	/// </summary>
	public TargetAppsOptionViewModel()
	{
		PrimaryWaveEditorCommand = ReactiveCommand.Create(OnPrimaryWaveEditor);
		SecondaryWaveEditorCommand = ReactiveCommand.Create(OnSecondaryWaveEditor);
		DnDApplicationCommand = ReactiveCommand.Create(OnDnDApplicationCommand);

		ChangeToolTips();

		PropertyChanged += TargetAppsOptionViewModel_PropertyChanged;

		RemovePrimaryCommand = ReactiveCommand.Create(OnRemovePrimary);
		RemoveSecondaryCommand = ReactiveCommand.Create(OnRemoveSecondary);
		RemoveDnDCommand = ReactiveCommand.Create(OnRemoveDnD);
	}

	/// <summary>
	/// Clearing the path makes the getter show "(not set)" and puts back the default tooltip.
	/// </summary>
	private void OnRemoveDnD()
	{
		DnDApplicationPath = "";
		ChangeToolTips();
	}

	private void OnRemoveSecondary()
	{
		SecondaryWaveEditorPath = "";
		ChangeToolTips();
	}

	private void OnRemovePrimary()
	{
		PrimaryWaveEditorPath = "";
		ChangeToolTips();
	}

	/// <summary>
	/// For each of the three paths, a non-empty stored path becomes the tooltip; otherwise the
	/// ToolTipService default is restored.
	/// </summary>
	private void ChangeToolTips()
	{
		if (_TargetAppsOption.PrimaryWaveEditorPath != null && _TargetAppsOption.PrimaryWaveEditorPath.Length > 0)
		{
			PrimaryWaveEditorToolTip = _TargetAppsOption.PrimaryWaveEditorPath;
		}
		else
		{
			PrimaryWaveEditorToolTip = ToolTipService.Instance.PrimaryWaveEditoDefaultToolTip;
		}

		if (_TargetAppsOption.SecondaryWaveEditorPath != null && _TargetAppsOption.SecondaryWaveEditorPath.Length > 0)
		{
			SecondaryWaveEditorToolTip = _TargetAppsOption.SecondaryWaveEditorPath;
		}
		else
		{
			SecondaryWaveEditorToolTip = ToolTipService.Instance.SecondaryWaveEditorDefaultToolTip;
		}

		if (_TargetAppsOption.DnDApplicationPath != null && _TargetAppsOption.DnDApplicationPath.Length > 0)
		{
			DnDApplicationToolTip = _TargetAppsOption.DnDApplicationPath;
		}
		else
		{
			DnDApplicationToolTip = ToolTipService.Instance.DnDApplicationDefaultToolTip;
		}
	}

	/// <summary>
	/// An empty string from GetAppFilePath leaves the stored path as it is; otherwise the setter
	/// saves it and refreshes the tooltips.
	/// </summary>
	private async void OnPrimaryWaveEditor()
	{
		string newPath = elvezo.Permission.Permission.GetAppFilePath();
		if (newPath.Length > 0)
		{
			PrimaryWaveEditorPath = newPath;
		}
	}

	/// <summary>
	/// Same rule as the primary picker: only a non-empty path is stored.
	/// </summary>
	private async void OnSecondaryWaveEditor()
	{
		string newPath = elvezo.Permission.Permission.GetAppFilePath();
		if (newPath.Length > 0)
		{
			SecondaryWaveEditorPath = newPath;
		}
	}

	/// <summary>
	/// Same rule as the wave-editor pickers, applied to the drag-and-drop application path.
	/// </summary>
	private async void OnDnDApplicationCommand()
	{
		string newPath = elvezo.Permission.Permission.GetAppFilePath();
		if (newPath.Length > 0)
		{
			DnDApplicationPath = newPath;
		}
	}
}

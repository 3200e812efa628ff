/*
 * Sends the current files to the chosen target application. XferToPool and the two FromTag entry
 * points first reset queues and check accessibility permission; while a download is active they
 * postpone the command in postDLCmd instead of transferring. Otherwise the files are prepared by
 * CopyFile or by ReadyFilesToSpot, and XferToTargetApp then picks a per-application routine by the
 * target's process name. CheckTargetAppRunning decides which of the two configured target slots is
 * used: 0 for the primary, 1 for the secondary and -1 for none.
 */
using System;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;
using elvezo.Services;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Options;
using elvezo.Views.Documents;
using ReactiveUI;

namespace elvezo.ViewModels;

public partial class MainWindowViewModel : ReactiveObject
{
	#region Function
	/// <summary>
	/// Only the Results, Tag and Files tabs start a transfer; on any other tab this method returns
	/// after its checks and does nothing more.
	/// </summary>
	private void XferToPool(bool isTagList)
	{
		RealTimeMeterService.Instance.ZeroAllMeters( );
		ClearAllQueues( );

		Permission.Permission.CheckAccessibility(true);

		// While downloading, "X" is stored in postDLCmd and the method returns before stopping
		// playback or checking target apps.
		if (isDownloading) {
			Utils.SetMark("Waiting to Xfer ...");
			postDLCmd = "X";
			return;
		}

		soundPlayer.Stop( );

		Utils.SetMark("");

		// Passing true lets CheckTargetAppRunning show its own error message, so returning here
		// needs no further message.
		if (CheckTargetAppRunning(true) == -1) {
			return;
		}

		if (TabState == TabStateEnum.Results) {
			ResultsViewModel.Instance.DimRecords( );
		}

		if (TabState == TabStateEnum.Results
				|| TabState == TabStateEnum.Tag) {
			filesDrag.Clear( );

			// Without forced referencing, the transfer runs as CopyFile's completion callback, so
			// it happens only after the copy step; with forced referencing the files are readied
			// in place and the transfer starts immediately.
			if (isForceRef == false) {
				CopyFile(null, ( ) =>
				{
					XferToTargetApp( );
				}, isTagList);
			} else {
				if (isTagList) {
					ReadyFilesToSpotFromTag( );
				}

				XferToTargetApp( );
			}
		} else if (TabState == TabStateEnum.Files) {
			filesDrag.Clear( );

			if (isForceRef == false) {
				CopyFile(null, ( ) =>
				{
					XferToTargetApp( );
				});
			} else {
				ReadyFilesToSpot( );
				XferToTargetApp( );
			}
		}
	}

	/// <summary>
	/// The slot returned by CheckTargetAppRunning, which can be -1, selects the target app; a null
	/// result or an empty process name stops with a message.
	/// </summary>
	private void XferToTargetApp( )
	{
		TargetAppModel? targetAppModel = GetTargetApp(CheckTargetAppRunning( ));

		if (targetAppModel == null || targetAppModel.sTargetAppProc == "") {
			Utils.ShowMessage(
				LogEventType.Error,
				"No Target App Selected:",
				"Choose one now on the Options/Target Apps page.");
			return;
		}

		if (isForceRef == true) {
			ReadyFilesToSpot( );
		}

		// Each branch first runs the permission checks with its own index, passed identically to
		// IsProgramRunning and CheckAutomation, before calling that app's routine. Matching is
		// case-insensitive: reaper, protools, logic pro and adobe premiere pro must match exactly,
		// while cubase, nuendo, mediacomposer and resolve only need to appear in the name.
		if ("reaper" == targetAppModel.sTargetAppProc.ToLower( )) {
			Helper.Utils.DeepLogWrite("XferToReaper: 03");

			// The missing-plugin return happens before IsXfering is set, so the flag is not left
			// on.
			if (IsReaperPluginAvaiable( ) == false) {
				this.Focus( );
				Utils.ShowMessage(
					LogEventType.Warning,
					"RPI Plugin NOT Running!",
					"We can't find the REAPER RPI plugin!!\r\nYRun the Full Installer and choose the RPI option if you haven't installed it yet.");
				return;
			}

			IsXfering = true;
			Helper.Utils.DeepLogWrite("XferToReaper: 04");

			int t = Permission.Permission.IsProgramRunning(0);
			Permission.Permission.CheckAutomation(0, t);
			Helper.Utils.DeepLogWrite("XferToReaper: 05");

			XferToReaper( );
		} else if (targetAppModel.sTargetAppProc.ToLower( ).Contains("cubase")
					|| targetAppModel.sTargetAppProc.ToLower( ).Contains("nuendo")) {
			Helper.Utils.DeepLogWrite("XferToCubase: 03");
			IsXfering = true;

			if (targetAppModel.sTargetAppProc.ToLower( ).Contains("cubase")) {
				Helper.Utils.DeepLogWrite("XferToCubase: 04");

				int t = Permission.Permission.IsProgramRunning(2);
				Permission.Permission.CheckAutomation(2, t);

				Helper.Utils.DeepLogWrite("XferToCubase: 05");
			} else {
				Helper.Utils.DeepLogWrite("XferToNuendo: 04");

				int t = Permission.Permission.IsProgramRunning(1);
				Permission.Permission.CheckAutomation(1, t);

				Helper.Utils.DeepLogWrite("XferToNuendo: 05");
			}

			// Cubase and Nuendo share this transfer routine and differ only in the permission
			// index used above.
			XferToNuendo( );
		} else if ("protools" == targetAppModel.sTargetAppProc.ToLower( )) {
			// Any transfer file format other than index 0 is refused for Pro Tools before
			// IsXfering is set.
			if (TransferOptionViewModel.Instance.IdxFileFormat != 0) {
				Utils.ShowMessage(
					LogEventType.Error,
					"Pro Tools Xfer to Bin:",
					"Pro Tools can NOT accept FLAC files when Xferring.  Please change your transfer file format to BWAV.");
				return;
			}

			IsXfering = true;
			int t = Permission.Permission.IsProgramRunning(3);
			Permission.Permission.CheckAutomation(3, t);

			BringToForeground( );
			SpotProTools( );
		} else if ("logic pro" == targetAppModel.sTargetAppProc.ToLower( )) {
			IsXfering = true;

			int t = Permission.Permission.IsProgramRunning(4);
			Permission.Permission.CheckAutomation(4, t);

			SpotLogic( );
		} else if ("adobe premiere pro" == targetAppModel.sTargetAppProc.ToLower( )) {
			IsXfering = true;
			XferPPro( );
		} else if (targetAppModel.sTargetAppProc.ToLower( ).Contains("mediacomposer")) {
			Utils.SetMark("Not Available yet for M.C.");
			return;
		} else if (targetAppModel.sTargetAppProc.ToLower( ).Contains("resolve")) {
			// Resolve handles IsXfering itself and brings the window forward only on success, so
			// it returns before the shared ending below.
			IsXfering = true;
			bool bSuccess = XferToDaVinciResolve( );
			IsXfering = false;

			if (bSuccess) {
				BringToForeground( );
			}

			return;
		}

		// All branches that do not return early, including an unrecognized process name, end here
		// and clear IsXfering; for Pro Tools this is the second BringToForeground call.
		BringToForeground( );
		IsXfering = false;
	}

	/// <summary>
	/// Returns 0 if the primary slot's app is running, otherwise 1 if the secondary's is, otherwise
	/// -1. The shared option state is updated in every case, while isShowMsg only controls messages
	/// and the icon on the options view. A primary slot set to "none" returns -1 at once without
	/// checking the secondary.
	/// </summary>
	public int CheckTargetAppRunning(bool isShowMsg = false)
	{
		int nRet = -1;

		var t1 = GetTargetApp(0);
		var t2 = GetTargetApp(1);

		if (OptionsView.Instance != null && isShowMsg) {
			OptionsView.Instance.ChangeTargetAppIcon("");
			Helper.Utils.DeepLogWrite("CheckTargetAppRunning(): Cleared target app icon");
		}

		// no primary target here, get out
		if (t1.sTargetAppProc == "none") {
			if (isShowMsg) {
				Helper.Utils.DeepLogWrite("CheckTargetAppRunning(): No primary target app selected");
				Utils.ShowMessage(
					LogEventType.Error,
					"No Target App Selected:",
					"Choose one now on the Options/Target Apps page.");
			}

			return nRet;
		}

		bool bT1Running = IsTargetAppRunning(0);
		bool bT2Running = IsTargetAppRunning(1);

		// With neither app running, the current target and project shown in the options are reset
		// before the error message is chosen by which slots are configured.
		if (bT1Running == false && bT2Running == false) {
			TargetAppsOptionViewModel.Instance.CurrentTargetName = "";
			TargetAppsOptionViewModel.Instance.CurrentProjectName = "(none)";
			TargetAppsOptionViewModel.Instance.CurrentProjectPath = null;
			TargetAppsOptionViewModel.Instance.IsRunningTargetApp = false;
			IsRunningTargetApp = false;

			if (t1.sTargetAppProc != "none" && t2.sTargetAppProc == "none") {
				if (isShowMsg) {
					Utils.ShowMessage(
						LogEventType.Error,
						t1.Title + " doesn't appear to be Running:",
						"Make sure it's currently launched and activated.");
				}
			} else if (t1.sTargetAppProc == "none" && t2.sTargetAppProc != "none") {
				if (isShowMsg) {
					Utils.ShowMessage(
						LogEventType.Error,
						t2.Title + " doesn't appear to be Running:",
						"Make sure it's currently launched and activated.");
				}
			} else {
				if (isShowMsg) {
					Utils.ShowMessage(
						LogEventType.Error,
						"No Running Target App:",
						"No set Target App seems to be running.  Choose one now on the Options/Target Apps page or Launch one of the selected DAWs.");
				}
			}

			return nRet;
		}

		// The Media Composer warnings do not change the result: a running Media Composer is still
		// returned as the active slot.
		if (bT1Running && t1.sTargetAppProc.ToLower( ).Contains("avidmediacomposer")) {
			if (isShowMsg) {
				Utils.ShowMessage(
					LogEventType.Error,
					"Media Composer Problem:",
					"Avid does not support 'Spot to Track' cuz they don't have an API to do so.  Use Drag and Drop instead with M.C. ;-)");
			}
		}

		if (bT2Running && t2.sTargetAppProc.ToLower( ).Contains("avidmediacomposer")) {
			if (isShowMsg) {
				Utils.ShowMessage(
					LogEventType.Error,
					"Media Composer Problem:",
					"Avid does not support 'Spot to Track' cuz they don't have an API to do so.  Use Drag and Drop instead with M.C. ;-)");
			}
		}

		if (bT1Running) {
			if (OptionsView.Instance != null && isShowMsg) {
				OptionsView.Instance.ChangeTargetAppIcon(t1.Icon);
			}

			TargetAppsOptionViewModel.Instance.IsRunningTargetApp = true;
			TargetAppsOptionViewModel.Instance.SelectedIcon = t1.Icon;

			nRet = 0;
		} else if (bT2Running) {
			if (OptionsView.Instance != null && isShowMsg) {
				OptionsView.Instance.ChangeTargetAppIcon(t2.Icon);
			}

			TargetAppsOptionViewModel.Instance.SelectedIcon = t2.Icon;
			TargetAppsOptionViewModel.Instance.IsRunningTargetApp = true;

			nRet = 1;
		}

		IsRunningTargetApp = true;

		return nRet;
	}

	/// <summary>
	/// Unlike XferToPool, an active download is ended here: playback pauses, the progress thread is
	/// interrupted, the cloud controls are hidden, and PostDLCmd is called immediately with "Shift
	/// + S" stored.
	/// </summary>
	private void SpotToTrackFromTag( )
	{
		ClearAllQueues( );

		Permission.Permission.CheckAccessibility(true);

		if (isDownloading) {
			Utils.SetMark("Waiting to Spot ...");
			postDLCmd = "Shift + S";

			soundPlayer.Pause( );
			isDownloading = false;

			if (cloudProgressThread != null && cloudProgressThread.IsAlive) {
				cloudProgressThread.Interrupt( );
				cloudProgressThread = null;
			}

			ShowCloudControls(false);
			PostDLCmd();
		} else {
			SpotToTrack(true);
		}
	}

	/// <summary>
	/// Same pattern as SpotToTrackFromTag with "Shift + X"; when no download is active, XferToPool
	/// runs with the tag list, and that call repeats the queue clearing and accessibility check.
	/// </summary>
	private void XferToPoolFromTag( )
	{
		ClearAllQueues( );

		Permission.Permission.CheckAccessibility(true);

		if (isDownloading) {
			Utils.SetMark("Waiting to Xfer ...");
			postDLCmd = "Shift + X";

			soundPlayer.Pause( );
			isDownloading = false;

			if (cloudProgressThread != null && cloudProgressThread.IsAlive) {
				cloudProgressThread.Interrupt( );
				cloudProgressThread = null;
			}

			ShowCloudControls(false);
			PostDLCmd();
		} else {
			XferToPool(true);
		}
	}
	#endregion
}

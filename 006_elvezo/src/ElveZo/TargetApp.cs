/*
 * Plain holder of eleven string settings with public get/set.
 */
namespace ElveZo {
	class TargetApp {

		public string sTargetApp {
			get;
			set;
		}
		public string sTargetAppProc {
			get;
			set;
		}
		public string sKeysXfer1 {
			get;
			set;
		}
		public string sKeysXfer2 {
			get;
			set;
		}
		public string sKeysSpot1 {
			get;
			set;
		}
		public string sKeysSpot2 {
			get;
			set;
		}
		public string sImportPoolEng {
			get;
			set;
		}
		public string sImportPoolDeutsch {
			get;
			set;
		}
		public string sImportTrackEng {
			get;
			set;
		}
		public string sImportTrackDeutsch {
			get;
			set;
		}
		public string sSpotImportWindow {
			get;
			set;
		}
		/// <summary>
		/// Ten properties start as "" and sKeysXfer2 starts as "o". sSpotImportWindow is not
		/// assigned here, so it stays null until a caller sets it.
		/// </summary>
		public TargetApp () {
			sTargetApp = "";
			sTargetAppProc = "";
			sKeysXfer1 = "";
			sKeysXfer2 = "o";
			sKeysSpot1 = "";
			sKeysSpot2 = "";
			sImportPoolEng = "";
			sImportPoolDeutsch = "";
			sImportTrackEng = "";
			sImportTrackDeutsch = "";
		}
	}
}

/*
 * Holds one target application's settings. These are a title and an icon, plus text settings for a
 * target process name, key sequences, English and German import pool and track names, and a dialog
 * name. Each property is a non-nullable string with no initializer, so it stays null until it is
 * set.
 */
using ReactiveUI;
using System.Text.Json.Serialization;


namespace elvezo.Model
{
    public class TargetAppModel
    {
        public string Title { get; set; }
        public string Icon { get; set; }

        //バーチャルターゲット設定用
        public string sTargetAppProc { get; set; }  /* ターゲットプロセス名 */
        public string sKeysXfer1 { get; set; }  /* 転送キー１ */
        public string sKeysXfer2 { get; set; }  /* 転送キー２ ※未使用 */
        public string sKeysSpot1 { get; set; }  /* ポット再生キー１ */
        public string sKeysSpot2 { get; set; }  /* ポット再生キー２ */
        public string sImportPoolEng { get; set; }  /* インポートプール名(英語) */
        public string sImportPoolDeutsch { get; set; }  /* インポートプール名(ドイツ) */
        public string sImportTrackEng { get; set; }  /* インポートトラック名(英語) */
        public string sImportTrackDeutsch { get; set; }  /* インポートトラック名(ドイツ) */
        public string sSpotImportWindow { get; set; }  /* ポット再生ダイアログ */
    }
}

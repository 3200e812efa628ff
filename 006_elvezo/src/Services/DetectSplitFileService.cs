/*
 * Decides from the last eight characters of a path whether a mono file is one part of a split
 * group, and reports which of four suffix lists (GeneralDataService.SplitExts0 to SplitExts3)
 * matched as 0 to 3, or -1 when none does. The tuple overloads also build a 17-slot array. Slot 0
 * holds a combined file name derived from the group's base path. Slots 1 onward hold sibling part
 * paths, each made by appending one suffix of the chosen list plus the extension. The first
 * overload detects the list itself and, for lists 1 to 3, keeps only parts that exist on disk; the
 * second takes the list from the caller and fills in every candidate. The int-only methods stop
 * after classification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using elvezo.Database.Domain.Entities;
using elvezo.Model;

namespace elvezo.Services
{
    /// <summary>
    /// 分割ファイル判定に特化したサービス
    /// </summary>
    public class DetectSplitFileService
    {
        /// <summary>
        /// 分割ファイルかを判定する
        /// </summary>
        /// <param name="sound"></param>
        /// <param name="path"></param>
        /// <returns>
        /// 0,1,2,3:分割パターン
        /// -1:単体
        /// </returns>
        public static (int, string[]) IsSplitFile(Sound sound,string path,int channels,bool isSkip=false)
        {
            //見つかったファイルをセットする配列
            string[] bradavanSplitFiles = new string[17];
            // Remote paths and paths shorter than eight characters return -1 before any slicing,
            // which keeps the eight-character Substring below in range. The array returned here
            // has all slots null, so callers can still index it without a null check.
            if (path.StartsWith("http") || path.Length < 8)
            {
                return (-1, bradavanSplitFiles);
            }
            //Mono出力以外の場合は除外
            if (channels != 1)
            {
                return (-1, bradavanSplitFiles);
            }
            // The loops below index these lists directly, so list 0 needs at least six entries and
            // lists 1 to 3 at least sixteen for the part-building loop to stay in range.
            string[] splitExts0 = GeneralDataService.SplitExts0;
            string[] splitExts1 = GeneralDataService.SplitExts1;
            string[] splitExts2 = GeneralDataService.SplitExts2;
            string[] splitExts3 = GeneralDataService.SplitExts3;
            //パスの長さが8以上であることを確認
            string ImportedFileEXT8 = path.Substring(path.Length - 8);
            // Example: for a path ending in "name_x.wav" the eight-character tail is "me_x.wav",
            // ImportedFileEXT is "wav" and ImportedFileEXT5 is "me_x.", the part before the
            // extension with its dot kept.
            string ImportedFileEXT = ImportedFileEXT8.Substring(ImportedFileEXT8.Length - 3);
            string ImportedFileEXT5 = ImportedFileEXT8.Remove(ImportedFileEXT8.Length - 3, 3);
            //分割ファイルの区分を作成
            int iSumExts = -1;
            // iSumExts records the matching suffix index and iSet the list number; both stay -1
            // when nothing matches. Lists are tried in the order 0, 1, 2, 3 and the first hit
            // wins, so a tail matching entries in two lists is classified by the earlier list.
            int iSet = -1;
            for (int i = 0; i < splitExts0.Length; i++)
            {
                // List 0 is searched only in the five characters before the extension, ignoring
                // case, so a suffix that appears only inside the extension cannot select this
                // list.
                if (ImportedFileEXT5.ToLower().Contains(splitExts0[i].ToLower()))
                {
                    iSumExts = i;
                    iSet = 0;
                    break;
                }
            }
            if (iSumExts == -1)
            {
                for (int i = 0; i < splitExts1.Length; i++)
                {
                    // The tail is lowercased but the list entry is compared as stored, so matches
                    // in this loop depend on the entries being written in lowercase.
                    if (ImportedFileEXT8.ToLower().Contains(splitExts1[i]))
                    {
                        // Index 9 is accepted only if the sibling built from entry 0 of the same
                        // list (text before the last underscore, then entry 0, then the extension)
                        // exists. If it does not, the loop breaks with no match and classification
                        // continues with lists 2 and 3, so such a file can still land in a later
                        // list.
                        if (i == 9 && !File.Exists(path.Substring(0, path.LastIndexOf("_")) + splitExts1[0] + ImportedFileEXT))
                        {//末尾9番の-Cだけ後に数個続くサウンドがあり他と条件がぶつかるのでファイルの存在チェックを行う
                            break;
                        }
                        iSumExts = i;
                        iSet = 1;
                        break;
                    }
                }
            }
            if (iSumExts == -1)
            {
                for (int i = 0; i < splitExts2.Length; i++)
                {
                    if (ImportedFileEXT8.Contains(splitExts2[i]))//大文字小文字区別するのでContainsで判定
                    {
                        iSumExts = i;
                        iSet = 2;
                        break;
                    }
                }
            }
            if (iSumExts == -1)
            {
                for (int i = 0; i < splitExts3.Length; i++)
                {
                    if (ImportedFileEXT8.ToLower().Contains(splitExts3[i].ToLower()))
                    {
                        iSumExts = i;
                        iSet = 3;
                        break;
                    }
                }
            }
            if (iSumExts == -1)
            {
                // iSet is still -1 here, so this is the stand-alone result with an untouched
                // array.
                return (iSet, bradavanSplitFiles);
            }
            if (iSet == 1 || iSet == 2)
            {
                if (isSkip == false)
                {
                    // For lists 1 and 2 the match is confirmed only when the sound's track_title
                    // contains "TRK" or "="; a null title, or one with neither, returns -1.
                    // Passing isSkip as true bypasses this check, and sound is not read at all for
                    // lists 0 and 3.
                    if ((sound.track_title == null || (!sound.track_title.Contains("TRK") && !sound.track_title.Contains("="))))
                    {
                        return (-1, bradavanSplitFiles);
                    }
                }
            }
            string FilePath = "";
            // Derives FilePath, the group's base path that the combined name and every part name
            // are built from.
            switch (iSet)
            {
                case 0:
                    {
                        //0ex.elm"
                        if (path.LastIndexOf(".") < 0)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        // Lists 0 and 3 strip the last two dot-separated segments, so
                        // "dir/song.x.wav" becomes "dir/song.x" and then "dir/song". A path with
                        // fewer than two dots returns -1. ImportedFileEXT keeps the last three
                        // characters taken earlier.
                        FilePath = path.Substring(0, path.LastIndexOf("."));
                        if (FilePath.LastIndexOf(".") < 0)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        FilePath = FilePath.Substring(0, FilePath.LastIndexOf("."));
                        break;
                    }
                case 1:
                    {
                        //0-A.aif
                        if (path.LastIndexOf("_") < 0)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        // Lists 1 and 2 cut at the last underscore, so "dir/song_xx.aif" gives
                        // FilePath "dir/song". The extension is re-read with Path.GetExtension
                        // minus its dot, so extensions of any length are kept whole.
                        FilePath = path.Substring(0, path.LastIndexOf("_"));
                        ImportedFileEXT = Path.GetExtension(path);
                        if (ImportedFileEXT.StartsWith("."))
                        {
                            ImportedFileEXT = ImportedFileEXT.Substring(1);
                        }
                        break;
                    }
                case 2:
                    {
                        //0_01er.aif
                        if (path.LastIndexOf("_") < 0)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        FilePath = path.Substring(0, path.LastIndexOf("_"));
                        // Same derivation as list 1.
                        ImportedFileEXT = Path.GetExtension(path);
                        if (ImportedFileEXT.StartsWith("."))
                        {
                            ImportedFileEXT = ImportedFileEXT.Substring(1);
                        }
                        break;
                    }
                case 3:
                    {
                        //0IREx.5d5.elm"
                        if (path.LastIndexOf(".") < 0)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        FilePath = path.Substring(0, path.LastIndexOf("."));
                        if (FilePath.LastIndexOf(".") < 0)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        FilePath = FilePath.Substring(0, FilePath.LastIndexOf("."));
                        break;
                    }
            }
            // List 0 is probed with its first six entries and lists 1 to 3 with sixteen. Slot i+1
            // receives entry i, which leaves slot 0 for the combined name.
            int iCount = 6;
            if (iSet != 0)
            {
                iCount = 16;
            }
            int iSplitCount = 0;
            // The combined name is base path + "." + extension. If a file of that name already
            // exists, "_BHSplit" is inserted before the extension, so "dir/song.wav" becomes
            // "dir/song_BHSplit.wav".
            bradavanSplitFiles[0] = FilePath + "." + ImportedFileEXT;
            if (File.Exists(bradavanSplitFiles[0]))
            {
                bradavanSplitFiles[0] = FilePath + "_BHSplit." + ImportedFileEXT;
            }
            for (int i = 0; i < iCount; i++)
            {
                string Add = "";
                switch (iSet)
                {
                    case 0:
                        {
                            // Suffix and extension are concatenated straight onto the base path
                            // with no separator added, so any separator has to come from the list
                            // entry itself.
                            Add = FilePath + splitExts0[i] + ImportedFileEXT;
                            break;
                        }
                    case 1:
                        {
                            Add = FilePath + splitExts1[i] + ImportedFileEXT;
                            break;
                        }
                    case 2:
                        {
                            Add = FilePath + splitExts2[i] + ImportedFileEXT;
                            break;
                        }
                    case 3:
                        {
                            Add = FilePath + splitExts3[i] + ImportedFileEXT;
                            break;
                        }
                }
                // Only existing files are stored and counted, leaving null slots where parts are
                // missing. With iSet 0 nothing is stored or counted, so a list-0 result carries
                // only slot 0.
                if (File.Exists(Add) && iSet > 0)//Cは存在フラグを立てない
                {
                    bradavanSplitFiles[i + 1] = Add;
                    iSplitCount++;
                }
            }
            if (iSet == 0)
            {//4ch分はExt5をC扱い
                // When exactly four parts were counted, slots 5 and 6 move down to 3 and 4 and the
                // vacated slots become empty strings. With five, slots 5 and 6 shift down by one.
                // Any other count leaves the array as it is.
                if (iSplitCount == 4)
                {
                    bradavanSplitFiles[3] = bradavanSplitFiles[5];
                    bradavanSplitFiles[4] = bradavanSplitFiles[6];
                    bradavanSplitFiles[5] = "";
                    bradavanSplitFiles[6] = "";
                }
                if (iSplitCount == 5)
                {
                    bradavanSplitFiles[4] = bradavanSplitFiles[5];
                    bradavanSplitFiles[5] = bradavanSplitFiles[6];
                    bradavanSplitFiles[6] = "";
                }
            }
            return (iSet, bradavanSplitFiles);
        }

        /// <summary>
        /// エイリアス検知発火用に分割ファイルかを判定する
        /// </summary>
        /// <param name="sound"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static (int, string[]) IsSplitFile(Sound sound, int iSet, string path,int channels)
        {
            //見つかったファイルをセットする配列
            string[] bradavanSplitFiles = new string[17];
            // These are the same guards as in the first overload. After them the caller's iSet is
            // used without re-checking suffixes or track_title, and sound is never read.
            if (path.StartsWith("http") || path.Length < 8)
            {
                return (-1, bradavanSplitFiles);
            }
            //Mono出力以外の場合は除外
            if (channels != 1)
            {
                return (-1, bradavanSplitFiles);
            }
            string[] splitExts0 = GeneralDataService.SplitExts0;
            string[] splitExts1 = GeneralDataService.SplitExts1;
            string[] splitExts2 = GeneralDataService.SplitExts2;
            string[] splitExts3 = GeneralDataService.SplitExts3;
            //パスの長さが8以上であることを確認
            string ImportedFileEXT8 = path.Substring(path.Length - 8);
            // No five-character prefix is taken here because this overload does no suffix
            // matching.
            string ImportedFileEXT = ImportedFileEXT8.Substring(ImportedFileEXT8.Length - 3);
            string FilePath = "";
            // An iSet outside 0 to 3 matches no case and leaves FilePath empty, so the combined
            // name becomes "." plus the path's last three characters.
            switch (iSet)
            {
                case 0:
                    {
                        //0ex.elm"
                        if (path.LastIndexOf(".") == -1)
                        {
                            // Returns -1 rather than iSet when the path lacks the two dots that
                            // the base-path derivation needs.
                            return (-1, bradavanSplitFiles);
                        }
                        FilePath = path.Substring(0, path.LastIndexOf("."));
                        if (FilePath.LastIndexOf(".") == -1)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        FilePath = FilePath.Substring(0, FilePath.LastIndexOf("."));
                        break;
                    }
                case 1:
                    {
                        //0-A.aif
                        if (path.LastIndexOf("_") == -1)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        FilePath = path.Substring(0, path.LastIndexOf("_"));
                        ImportedFileEXT = Path.GetExtension(path);
                        if (ImportedFileEXT.StartsWith("."))
                        {
                            ImportedFileEXT = ImportedFileEXT.Substring(1);
                        }
                        break;
                    }
                case 2:
                    {
                        //0_01er.aif
                        if (path.LastIndexOf("_") == -1)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        FilePath = path.Substring(0, path.LastIndexOf("_"));
                        ImportedFileEXT = Path.GetExtension(path);
                        if (ImportedFileEXT.StartsWith("."))
                        {
                            ImportedFileEXT = ImportedFileEXT.Substring(1);
                        }
                        break;
                    }
                case 3:
                    {
                        //0IREx.5d5.elm"
                        if (path.LastIndexOf(".") == -1)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        FilePath = path.Substring(0, path.LastIndexOf("."));
                        if (FilePath.LastIndexOf(".") == -1)
                        {
                            return (-1, bradavanSplitFiles);
                        }
                        FilePath = FilePath.Substring(0, FilePath.LastIndexOf("."));
                        break;
                    }
            }
            int iCount = 6;
            if (iSet != 0)
            {
                iCount = 16;
            }
            int iSplitCount = 0;
            bradavanSplitFiles[0] = FilePath + "." + ImportedFileEXT;
            if (File.Exists(bradavanSplitFiles[0]))
            {
                bradavanSplitFiles[0] = FilePath + "_BHSplit." + ImportedFileEXT;
            }
            for (int i = 0; i < iCount; i++)
            {
                string Add = "";
                switch (iSet)
                {
                    case 0:
                        {
                            Add = FilePath + splitExts0[i] + ImportedFileEXT;
                            break;
                        }
                    case 1:
                        {
                            Add = FilePath + splitExts1[i] + ImportedFileEXT;
                            break;
                        }
                    case 2:
                        {
                            Add = FilePath + splitExts2[i] + ImportedFileEXT;
                            break;
                        }
                    case 3:
                        {
                            Add = FilePath + splitExts3[i] + ImportedFileEXT;
                            break;
                        }
                }
                // Every candidate path is stored and counted whether or not the file exists. For
                // iSet 0 to 3, slots 1 to iCount are therefore all filled and iSplitCount ends
                // equal to iCount.
                if (iSet >= 0)//Cは存在チェックしない
                {
                    bradavanSplitFiles[i + 1] = Add;
                    iSplitCount++;
                }
            }
            if (iSet == 0)
            {//4ch分はExt5をC扱い
                if (iSplitCount == 4)
                {
                    bradavanSplitFiles[3] = bradavanSplitFiles[5];
                    bradavanSplitFiles[4] = bradavanSplitFiles[6];
                    bradavanSplitFiles[5] = "";
                    bradavanSplitFiles[6] = "";
                }
                if (iSplitCount == 5)
                {
                    bradavanSplitFiles[4] = bradavanSplitFiles[5];
                    bradavanSplitFiles[5] = bradavanSplitFiles[6];
                    bradavanSplitFiles[6] = "";
                }
            }
            return (iSet, bradavanSplitFiles);
        }

        /// <summary>
        /// 分割ファイルかを判定する（ファイル存在チェック・配列構築なし）
        /// </summary>
        public static int IsSplitFile(string path, int channels)
        {
            // The scheme check here ignores case, so a path starting with "HTTP" is rejected too.
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase) || path.Length < 8) return -1;
            //Mono出力以外の場合は除外
            if (channels != 1) return -1;
            // Classifies only: there is no file-system access and no array, and it returns as soon
            // as a list matches. Any exception is logged with the path, and the result falls back
            // to -1.
            try
            {
                //末尾8文字のスライスを1回だけ取得
                ReadOnlySpan<char> span8 = path.AsSpan(path.Length - 8);
                // span8 is the whole eight-character tail and span5 the five characters before the
                // extension, the same windows as ImportedFileEXT8 and ImportedFileEXT5 elsewhere,
                // taken as slices without allocating strings.
                ReadOnlySpan<char> span5 = span8.Slice(0, span8.Length - 3);

                foreach (string splitExt0 in GeneralDataService.SplitExts0)
                {
                    if (span5.IndexOf(splitExt0.AsSpan(), StringComparison.OrdinalIgnoreCase) >= 0) return 0;
                }

                for (int i = 0; i < GeneralDataService.SplitExts1.Length; i++)
                {
                    string splitExt1 = GeneralDataService.SplitExts1[i];
                    // List 1 matches ignoring case on both sides here, and index 9 gets no special
                    // handling, so a tail matching entry 9 returns 1 without the sibling-file
                    // check the other methods apply.
                    if (span8.IndexOf(splitExt1.AsSpan(), StringComparison.OrdinalIgnoreCase) >= 0) return 1;
                }

                foreach (string splitExt2 in GeneralDataService.SplitExts2)
                {
                    // List 2 stays case-sensitive, as in the other methods.
                    if (span8.Contains(splitExt2.AsSpan(), StringComparison.Ordinal)) return 2;
                }

                foreach (string splitExt3 in GeneralDataService.SplitExts3)
                {
                    if (span8.IndexOf(splitExt3.AsSpan(), StringComparison.OrdinalIgnoreCase) >= 0) return 3;
                }
            }
            catch (Exception e)
            {
                Helper.Utils.DeepLogWrite(path + " : " + e.Message);
            }
            return -1;
        }
        /// <summary>
        /// 旧版のfor文判定
        /// </summary>
        public static int IsSplitFileOlder(string path, int channels)
        {
            // iSplitNum only steers the fall-through from one list to the next; only iSplitFile is
            // returned.
            int iSplitNum = -1;
            int iSplitFile = -1;
            if (path.StartsWith("http") || path.Length < 8)
            {
                return iSplitFile;
            }
            //Mono出力以外の場合は除外
            if (channels != 1)
            {
                return iSplitFile;
            }
            string[] splitExts0 = GeneralDataService.SplitExts0;
            string[] splitExts1 = GeneralDataService.SplitExts1;
            string[] splitExts2 = GeneralDataService.SplitExts2;
            string[] splitExts3 = GeneralDataService.SplitExts3;
            // Runs the same matching as the first overload without the track-title check. It is
            // wrapped so that an exception is logged and the value reached so far is returned.
            try
            {
                //パスの長さが8以上であることを確認
                string ImportedFileEXT8 = path.Substring(path.Length - 8);
                string ImportedFileEXT = ImportedFileEXT8.Substring(ImportedFileEXT8.Length - 3);
                string ImportedFileEXT5 = ImportedFileEXT8.Remove(ImportedFileEXT8.Length - 3, 3);
                //分割ファイルの区分を作成
                for (int i = 0; i < splitExts0.Length; i++)
                {//Ext0より判定
                    if (ImportedFileEXT5.ToLower().Contains(splitExts0[i].ToLower()))
                    {
                        iSplitNum = i;
                        iSplitFile = 0;
                        break;
                    }
                }
                if (iSplitNum == -1)
                {//Ext1
                    for (int i = 0; i < splitExts1.Length; i++)
                    {
                        if (ImportedFileEXT8.ToLower().Contains(splitExts1[i]))
                        {
                            // If the path has no underscore, Substring(0, -1) throws here. The
                            // catch logs it and -1 is returned, since lists 0 and 1 have produced
                            // no result at this point.
                            if (i == 9 && !File.Exists(path.Substring(0, path.LastIndexOf("_")) + splitExts1[0] + ImportedFileEXT))
                            {//末尾9番の-Cだけ後に数個続くサウンドがあり他と条件がぶつかるのでファイルの存在チェックを行う
                                break;
                            }
                            iSplitNum = i;
                            iSplitFile = 1;
                            break;
                        }
                    }
                }
                if (iSplitNum == -1)
                {//Ext2
                    for (int i = 0; i < splitExts2.Length; i++)
                    {
                        if (ImportedFileEXT8.Contains(splitExts2[i]))//大文字小文字区別するのでContainsで判定
                        {
                            iSplitNum = i;
                            iSplitFile = 2;
                            break;
                        }
                    }
                }
                if (iSplitNum == -1)
                {//Ext3
                    for (int i = 0; i < splitExts3.Length; i++)
                    {
                        if (ImportedFileEXT8.ToLower().Contains(splitExts3[i].ToLower()))
                        {
                            iSplitNum = i;
                            iSplitFile = 3;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Helper.Utils.DeepLogWrite(path + " : " + e.Message);
            }
            return iSplitFile;
        }
        /// <summary>
        /// 並列処理から呼ばれる場合に使用するTry
        /// </summary>
        /// <param name="path"></param>
        /// <param name="channels"></param>
        public static int IsSplitFileWithParallel(string path, int channels)
        {
            // Performs the same steps as IsSplitFileOlder. It returns -1 on any guard failure and
            // otherwise the first list whose suffix is found in the tail.
            int iSplitNum = -1;
            int iSplitFile = -1;
            if (path.StartsWith("http") || path.Length < 8)
            {
                return iSplitFile;
            }
            //Mono出力以外の場合は除外
            if (channels != 1)
            {
                return iSplitFile;
            }
            string[] splitExts0 = GeneralDataService.SplitExts0;
            string[] splitExts1 = GeneralDataService.SplitExts1;
            string[] splitExts2 = GeneralDataService.SplitExts2;
            string[] splitExts3 = GeneralDataService.SplitExts3;
            try
            {
                //パスの長さが8以上であることを確認
                string ImportedFileEXT8 = path.Substring(path.Length - 8);
                string ImportedFileEXT = ImportedFileEXT8.Substring(ImportedFileEXT8.Length - 3);
                string ImportedFileEXT5 = ImportedFileEXT8.Remove(ImportedFileEXT8.Length - 3, 3);
                //分割ファイルの区分を作成
                for (int i = 0; i < splitExts0.Length; i++)
                {//Ext0より判定
                    if (ImportedFileEXT5.ToLower().Contains(splitExts0[i].ToLower()))
                    {
                        iSplitNum = i;
                        iSplitFile = 0;
                        break;
                    }
                }
                if (iSplitNum == -1)
                {//Ext1
                    for (int i = 0; i < splitExts1.Length; i++)
                    {
                        if (ImportedFileEXT8.ToLower().Contains(splitExts1[i]))
                        {
                            if (i == 9 && !File.Exists(path.Substring(0, path.LastIndexOf("_")) + splitExts1[0] + ImportedFileEXT))
                            {//末尾9番の-Cだけ後に数個続くサウンドがあり他と条件がぶつかるのでファイルの存在チェックを行う
                                break;
                            }
                            iSplitNum = i;
                            iSplitFile = 1;
                            break;
                        }
                    }
                }
                if (iSplitNum == -1)
                {//Ext2
                    for (int i = 0; i < splitExts2.Length; i++)
                    {
                        if (ImportedFileEXT8.Contains(splitExts2[i]))//大文字小文字区別するのでContainsで判定
                        {
                            iSplitNum = i;
                            iSplitFile = 2;
                            break;
                        }
                    }
                }
                if (iSplitNum == -1)
                {//Ext3
                    for (int i = 0; i < splitExts3.Length; i++)
                    {
                        if (ImportedFileEXT8.ToLower().Contains(splitExts3[i].ToLower()))
                        {
                            iSplitNum = i;
                            iSplitFile = 3;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged rather than rethrown, so a failure on one path yields that
                // path's current value instead of propagating.
                Helper.Utils.DeepLogWrite(path + " : " + e.Message);
            }
            return iSplitFile;
        }
    }
}

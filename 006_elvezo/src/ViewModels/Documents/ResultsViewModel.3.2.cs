/*
 * Builds result rows for the results view. ApplySESSounds turns a JSON payload with a "sounds"
 * array into sound view models. DetectSplitFilesFromSearchResult groups search-result sounds whose
 * audio is spread over several files, appends one row per group or per ungrouped sound to
 * _BackSoundTable, and applies the record cap and dimming. GetFilePath gives the per-platform file
 * path that both scans resolve with substPath and compare, and CreateVirtualRecord builds a
 * group's aggregate row. The code relies on the shared _BackSoundTable and _isForceSearch fields
 * and on the MainWindowViewModel and elvezoOptions singletons.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using Avalonia.Layout;
using Avalonia.Controls;
using elvezo.Controls;
using Dock.Model.Mvvm.Controls;
using elvezo.Models;
using Dock.Model.Core;
using Newtonsoft.Json.Linq;
using Virtualization.BHDataGrid.Sorter;
using BHDataGrid = Avalonia.Controls.BHDataGrid.BHDataGrid;
using Avalonia.Platform.Storage;
using Avalonia;
using DialogHostAvalonia;
using Dock.Model;
using DynamicData;
using Google.Protobuf.WellKnownTypes;
using SharpHook.Native;
using elvezo.Database.Domain.Entities;
using elvezo.Database;
using elvezo.Helper;
using elvezo.Models.Docking;
using elvezo.Theme.Util;
using elvezo.ViewModels.Dialogs;
using Avalonia.Threading;
using ReactiveUI;
using ICell = Avalonia.Controls.BHDataGrid.Models.ICell;
using elvezo.Services;
using IRow = Avalonia.Controls.BHDataGrid.Models.IRow;
using Avalonia.Media;

namespace elvezo.ViewModels.Documents
{
    public partial class ResultsViewModel : Document
    {
        /// <summary>
        /// Never throws for bad input: blank or unparsable json, or a root without a "sounds"
        /// array, gives an empty list, and an item that fails to convert is logged and left out.
        /// </summary>
        public List<SESSoundViewModel> ApplySESSounds(string json, string artworkUrl, string vendor)
        {
            var result = new List<SESSoundViewModel>();
            if (string.IsNullOrWhiteSpace(json))
                return result;

            JToken root;
            try
            {
                // A parse failure is logged and turned into an empty result instead of being
                // passed to the caller.
                root = JToken.Parse(json);
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("JSON Parsing Failed: "+ex.Message);
                return result;
            }

            
            // The "as" cast gives null when "sounds" is missing or is not an array, and that also
            // ends in an empty result.
            var sounds = root["sounds"] as JArray;
            if (sounds == null)
                return result;
            // The id is the first field set in the initializer, so an item whose later conversion
            // throws still uses up a number and the ids of the kept items can skip, for example 1,
            // 3, 4.
            int idCounter = 1; // start from 1

            foreach (var item in sounds)
            {
                try
                {
                    // If categories or subCategories is a JSON array, ToString gives its JSON text
                    // with brackets, not a joined list.
                    var categories = item["categories"]?.ToString() ?? "";
                    var subCategories = item["subCategories"]?.ToString() ?? "";
                    // Missing numeric fields become 0, but a value that Value<int> or
                    // Value<double> cannot convert throws and drops the whole item through the
                    // catch below; the URL and text fields start empty so the steps below can fill
                    // them.
                    var sound = new SESSoundViewModel
                    {
                        id =  idCounter++,
                        qId = item["id"]?.ToString(),
                        filename = item["filename"]?.ToString(),
                        description = item["description"]?.ToString(),
                        category = categories,
                        subcategory = subCategories,
                        location = item["location"]?.ToString(),
                        channels = item["channelNumber"]?.Value<int>() ?? 0,
                        notes = item["notes"]?.ToString(),
                        sample_rate = item["sampleRate"]?.Value<int>() ?? 0,
                        bit_depth = item["bitDepth"]?.Value<int>() ?? 0,
                        microphone = item["microphone"]?.ToString(),
                        length = item["durationSeconds"]?.Value<double>() ?? 0,
                        is_cloudpack=Model.Enum.CloudPackType.SES,
                        library=vendor,
                        downloadUrl="",
                        previewUrl="",
                        artworkUrl = artworkUrl,
                        waveformDataUrl="",
                        waveformImageUrl="",
                        type="",
                        sync_point=0,
                        originator="",
                        markers="",
                        track_title="",
                        comments="",
                        unique_id = item["libraryId"]?.ToString(),
                        is_split=0,
                    };

                    // Entries match on the lower-cased format, and other formats are ignored; when
                    // two entries share a format, the later url wins.
                    if (item["soundFiles"] is JArray soundFiles)
                    {
                        foreach (var sf in soundFiles)
                        {
                            var format = sf["format"]?.ToString()?.ToLowerInvariant();
                            var url = sf["url"]?.ToString();
                            

                            if (format == "flac") sound.flacUrl = url;
                            else if (format == "ogg") sound.oggUrl = url;
                            else if (format == "wf") sound.waveformDataUrl = url;
                        }
                    }
                    
                    // previewUrl is always empty at this point, so folder and path hold the FLAC
                    // url or an empty string. On macOS, GetFilePath returns path as it is.
                    sound.folder = !string.IsNullOrEmpty(sound.flacUrl) ? sound.flacUrl : sound.previewUrl;
                    sound.path = sound.folder;
                    // type was set to an empty string above, so it always comes from the file
                    // extension here: "door.wav" gives "WAV", and a null or extensionless filename
                    // leaves it empty.
                    if (string.IsNullOrEmpty(sound.type))
                    {
                        var ext = System.IO.Path.GetExtension(sound.filename);
                        if (!string.IsNullOrEmpty(ext))
                        {
                            sound.type = ext.TrimStart('.').ToUpperInvariant();
                        }
                    }
                    result.Add(sound);
                }
                catch (Exception ex)
                {
                    // The failing item is skipped and the rest of the array is still processed.
                    Utils.DeepLogWrite(ex.Message??"");
                    continue;
                }
            }

            return result;
        }
        /// <summary>
        /// On macOS the stored path is the full file path; on other platforms the path is built
        /// from folder and filename.
        /// </summary>
        private string GetFilePath(Sound sound)
        {
            string playfileName = sound.path;
            if (!Utils.IsMacOS())
                playfileName = System.IO.Path.Combine(sound.folder, sound.filename);
            return playfileName;
        }
        /// <summary>
        /// When split playback is enabled and Version is above 0, two scans assign sounds to groups
        /// keyed by (first member file, split count). The first scan covers sounds with is_split of
        /// 0 or more, and the second covers sounds with is_split of -3, whose count it works out
        /// again. The final loop then creates one virtual row per group and a plain row for every
        /// other sound. dimmedCount counts only the rows that this call adds.
        /// </summary>
        internal void DetectSplitFilesFromSearchResult(List<Sound> sounds, int limitRecords,string curDBName, out int dimmedCount)
        {
            // 1. 3つのDictionary を完全に分離する
            var fileToSounds = new Dictionary<(string fileKey, int splitCount), List<Sound>>();
            // Each grouped sound maps to its group key, and the UI loop below uses this to tell
            // grouped sounds from plain ones.
            var splitSound2FileItemDict = new Dictionary<Sound, (string fileKey, int splitCount)>();
    
            // 仮想レコード専用（実ファイルのパスでは絶対にヒットしないように別ディクショナリ）
            var splitFileToRecord = new Dictionary<(string fileKey, int splitCount), SoundViewModel>();
    
            // ネットワーク重複チェック用
            var splitCache = new HashSet<(string, int)>();

            // When this is false, no sound is grouped and every sound gets its own row.
            if (!elvezoOptions.Instance.GeneralOption.IsDisableSplitPlayback && MainWindowViewModel.Instance.Version > 0) // !isOldVersion ≒ Version > 0
            {
                var dbProvider = ((App)Application.Current).GetDBProvider();

                // --- Scan1: Prefix処理 (確定ファイル) ---
                var sounds1stScan = sounds.Where(x => x.is_split >= 0).ToList();
                // These sounds already carry a split count, which is passed to IsSplitFile
                // unchanged.
                foreach (var sound in sounds1stScan)
                {
                    var resultPath = GetFilePath(sound);
                    var resultFile = MainWindowViewModel.Instance.substPath(resultPath);

                    // ネットワークエラー回避：HTTPパスや暗号化パス、存在しないファイルは既存通りスキップ
                    if (resultFile.StartsWith("http") || Encryption.IsEncrypt(resultFile) || !System.IO.File.Exists(resultFile)) continue;

                    var (tmpSplitCount, filePaths) = DetectSplitFileService.IsSplitFile(sound, (int)sound.is_split, resultFile, (int)sound.channels);
                    // Null and empty entries are dropped so that the first remaining path can
                    // serve as the key.
                    var validPaths = filePaths.Where(x => x is not null && x.Length > 0).ToList();
            
                    if (validPaths.Count > 0)
                    {
                        var firstPath = validPaths[0];

                        if (!fileToSounds.ContainsKey((firstPath, tmpSplitCount)))
                        {
                            fileToSounds.Add((firstPath, tmpSplitCount), [sound]);
                            splitSound2FileItemDict.Add(sound, (firstPath, tmpSplitCount));
                        }
                        else
                        {
                            // A sound that resolves to the same file as an existing member is not
                            // added and gets no dictionary entry, so it becomes a separate plain
                            // row.
                            var fileFound = fileToSounds[(firstPath, tmpSplitCount)].Where(x=>MainWindowViewModel.Instance.substPath(GetFilePath(x))== MainWindowViewModel.Instance.substPath(GetFilePath(sound))).FirstOrDefault();
                            if (fileFound == null)
                            {
                                fileToSounds[(firstPath, tmpSplitCount)].Add(sound);
                                splitSound2FileItemDict.Add(sound, (firstPath, tmpSplitCount));
                            }
                        }
                    }
                }

                // --- Scan2: Suffix処理 (仮ファイル) ---
                sounds1stScan = sounds.Where(x => x.is_split == -3).ToList();
                // The begin and commit use the same Count test on the same list, so they always
                // come as a pair.
                if(sounds1stScan.Count > 0) dbProvider.BeginTransaction();

                foreach (var sound in sounds1stScan)
                {
                    var resultPath = GetFilePath(sound);
                    var resultFile = MainWindowViewModel.Instance.substPath(resultPath);

                    if (resultFile.StartsWith("http") || Encryption.IsEncrypt(resultFile) || !System.IO.File.Exists(resultFile)) continue;

                    // The last argument tells IsSplitFile whether this exact file was already seen
                    // as a member of a group found earlier in this scan. The lookup is linear in
                    // the cache size.
                    var (tmpSplitCount, filePaths) = DetectSplitFileService.IsSplitFile(sound, resultFile, (int)sound.channels, splitCache.Select(x => x.Item1).Contains(resultFile));
                    // The new value is written back even when it is negative, so skipped sounds
                    // keep it too.
                    sound.is_split = tmpSplitCount; // re-calc is_split（DB保存用）

                    // A negative count means the sound is not split, so it stays ungrouped and
                    // becomes a plain row.
                    if (tmpSplitCount < 0) continue;

                    var validPaths = filePaths.Where(x => x != null && x.Length > 0).ToList();
                    if (validPaths.Count > 0)
                    {
                        // 走破結果をキャッシュリストに一括記録
                        foreach (var p in validPaths)
                        {
                            // Every member path is cached with its count, so a later record for
                            // one of these files is flagged when it is scanned.
                            splitCache.Add((p, tmpSplitCount));
                        }
                        var firstPath = validPaths[0];

                        if (!fileToSounds.ContainsKey((firstPath, tmpSplitCount)))
                        {
                            fileToSounds.Add((firstPath, tmpSplitCount), [sound]);
                            splitSound2FileItemDict.Add(sound, (firstPath, tmpSplitCount));
                        }
                        else
                        {
                            var fileFound = fileToSounds[(firstPath, tmpSplitCount)].Where(x => MainWindowViewModel.Instance.substPath(GetFilePath(x)) == MainWindowViewModel.Instance.substPath(GetFilePath(sound))).FirstOrDefault();
                            if (fileFound == null)
                            {
                                fileToSounds[(firstPath, tmpSplitCount)].Add(sound);
                                splitSound2FileItemDict.Add(sound, (firstPath, tmpSplitCount));
                            }
                        }
                    }
                }

                if(sounds1stScan.Count > 0) dbProvider.CommitTransaction();
            }

            dimmedCount = 0;

            // --- UIリストへの組み込み ---
            foreach (var sound in sounds)
            {
                // The record cap counts rows already in _BackSoundTable, so a cap of 0 or less
                // means no limit, and a forced search ignores the cap. Members of a group whose row
                // is already shown are still attached once the cap is reached, and they never use
                // up the limit.
                if (!_isForceSearch && limitRecords > 0 && _BackSoundTable.Count >= limitRecords
                    && !(splitSound2FileItemDict.TryGetValue(sound, out var grpKey) && splitFileToRecord.ContainsKey(grpKey))) continue;

                SoundViewModel sound2VM = null;

                if (splitSound2FileItemDict.ContainsKey(sound))
                {
                    var splitCount = splitSound2FileItemDict[sound];
                    
                    if (!splitFileToRecord.ContainsKey(splitCount))
                    {
                        // The first member of a group creates the virtual row. The channel count
                        // passed in is the number of grouped members, for example 4 mono files
                        // give 4 channels, and the group's first file names the row.
                        sound2VM = CreateVirtualRecord(sound, fileToSounds[splitCount].Count, splitCount.fileKey);
                        splitFileToRecord.Add(splitCount, sound2VM);
                        // The first member is also kept as a split sound so that the virtual row
                        // lists all of its parts.
                        sound2VM.AddSplitSound(new SoundViewModel(sound));
                    }
                    else
                    {
                        sound2VM = splitFileToRecord[splitCount];
                        sound2VM.AddSplitSound(new SoundViewModel(sound));
                        // Later members only attach to the existing row, so a group is added to
                        // the table, checked for dimming and counted once.
                        continue;
                    }
                }
                else
                {
                    sound2VM = new SoundViewModel(sound);
                }

                // Dim機能の適用
                if (curDBName.Length > 0 && elvezoOptions.Instance.GeneralOption.IsRetainDimmedRecords
                    && MainWindowViewModel.Instance.DimmedIds.ContainsKey(curDBName))
                {
                    // For a virtual row, only the id of the member that created it is checked
                    // against the dimmed ids of the current database.
                    if (MainWindowViewModel.Instance.DimmedIds[curDBName].Contains(sound.id.ToString()))
                    {
                        sound2VM.isDimmed = true;
                        dimmedCount++;
                    }
                }

                _BackSoundTable.Add(sound2VM);
            }
        }

        /// <summary>
        /// The channels parameter carries the member count. The row keeps the directory of the
        /// sound's own path and takes the file name of the group's first file, and is_split of -2
        /// marks it as an aggregate.
        /// </summary>
        private SoundViewModel CreateVirtualRecord(Sound sound, int channels, string originalFileName)
        {
            var sound2VM = new SoundViewModel(sound, true);
            sound2VM.channels = channels;
            sound2VM.filename = System.IO.Path.GetFileName(originalFileName);
            sound2VM.path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(sound2VM.path), sound2VM.filename);
            sound2VM.is_split = -2; // 仮想レコード（マルチチャンネル集約）として識別
            return sound2VM;
        }
    }
}

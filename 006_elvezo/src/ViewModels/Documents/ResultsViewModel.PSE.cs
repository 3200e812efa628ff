/*
 * Turns the JSON text returned by a PSE search into PSESoundViewModel rows, marking each one as a
 * PSE cloud pack entry. The text is parsed once up front. After that each array entry is mapped
 * field by field: fields with no PSE source, such as markers, comments and sync point, are set to
 * empty or zero, and the playback location and file type are derived once the object is built.
 */
using System;
using System.Collections.Generic;
using elvezo.Models;
using Newtonsoft.Json.Linq;

namespace elvezo.ViewModels.Documents
{
    public partial class ResultsViewModel
    {
        /// <summary>
        /// Builds one row per entry of the "sounds" array of a PSE search or sounds answer. Empty or
        /// unparseable input and a missing array give an empty list; an entry that throws is logged
        /// and skipped. folder and path take the FLAC or OGG link as the IsForceFlac option picks,
        /// falling back to previewUrl.
        /// </summary>
        public List<PSESoundViewModel> ApplyPSESounds(string json)
        {
            var result = new List<PSESoundViewModel>();
            if (string.IsNullOrWhiteSpace(json))
                return result;

            JToken root;
            try
            {
                root = JToken.Parse(json);
            }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("JSON Parsing Failed: " + ex.Message);
                return result;
            }

            // The as cast makes a "sounds" value that is an object or a scalar count as missing,
            // the same as an absent key.
            var sounds = root["sounds"] as JArray;
            if (sounds == null)
                return result;
            // Local ids count from 1 in array order. The counter moves on as soon as id is
            // assigned, so an entry that throws later still uses up a number and leaves a gap; for
            // example, the ids are 1 and 3 when the second of three entries fails.
            int idCounter = 1;

            foreach (var item in sounds)
            {
                try
                {
                    // Numeric fields are read through Value<T>, so a value that cannot be
                    // converted throws and skips the whole entry, while an absent key gives 0.
                    var sound = new PSESoundViewModel
                    {
                        id = idCounter++,
                        qId = item["id"]?.ToString(),
                        filename = item["filename"]?.ToString(),
                        description = item["description"]?.ToString(),
                        category = item["category"]?.ToString() ?? "",
                        subcategory = item["subCategory"]?.ToString() ?? "",
                        location = item["location"]?.ToString(),
                        channels = item["channelNumber"]?.Value<int>() ?? 0,
                        notes = item["notes"]?.ToString(),
                        sample_rate = item["sampleRate"]?.Value<int>() ?? 0,
                        bit_depth = item["bitDepth"]?.Value<int>() ?? 0,
                        microphone = item["microphone"]?.ToString(),
                        length = item["durationSeconds"]?.Value<double>() ?? 0,
                        is_cloudpack = Model.Enum.CloudPackType.PSE,
                        library = item["library"]?.ToString(),
                        flacUrl = item["flacUrl"]?.ToString() ?? "",
                        oggUrl = item["oggUrl"]?.ToString() ?? "",
                        downloadUrl = item["downloadUrl"]?.ToString() ?? "",
                        previewUrl = item["previewUrl"]?.ToString() ?? "",
                        artworkUrl = item["artworkUrl"]?.ToString() ?? "",
                        waveformDataUrl = item["waveformDataUrl"]?.ToString() ?? "",
                        waveformImageUrl = item["waveformImageUrl"]?.ToString() ?? "",
                        type = "",
                        sync_point = 0,
                        originator = "",
                        markers = "",
                        track_title = "",
                        comments = "",
                        unique_id = item["libraryId"]?.ToString(),
                        is_split = 0,
                    };

                    string url = elvezoOptions.Instance.CPMOption.IsForceFlac ? sound.flacUrl : sound.oggUrl;
                    sound.folder = !string.IsNullOrEmpty(url) ? url : sound.previewUrl;
                    // path mirrors folder, so both hold the same remote link.
                    sound.path = sound.folder;
                    // A filename such as "rain.flac" gives the type "FLAC". A filename with no
                    // extension, or a null filename, leaves type empty.
                    var ext = System.IO.Path.GetExtension(sound.filename);
                    if (!string.IsNullOrEmpty(ext))
                    {
                        sound.type = ext.TrimStart('.').ToUpperInvariant();
                    }
                    result.Add(sound);
                }
                catch (Exception ex)
                {
                    // Only the message is logged, and the loop carries on with the next entry.
                    Utils.DeepLogWrite(ex.Message ?? "");
                    continue;
                }
            }

            return result;
        }
    }
}

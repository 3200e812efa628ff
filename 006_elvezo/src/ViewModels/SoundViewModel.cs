/*
 * Wraps a stored sound record in a reactive view model for display and editing, and works out
 * where its audio file can actually be read from. The constructors copy every matching entity
 * property through reflection. They then turn the sample-count timecode into hh:mm:ss, re-show
 * dates in the local short form and load the sound's group items from the shared node tree. Most
 * property setters raise change notifications and also write the new value straight into the
 * wrapped entity, so edits reach it without a separate save step. UpdateRealPath fills the sFolder
 * and sFilename overrides from platform, cloud type and cache state, and sFullPath joins them into
 * a local path or URL.
 */
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Models.NodeTree;
using elvezo.Models;
using elvezo.Model.Enum;

namespace elvezo.ViewModels
{
    /// <summary>
    /// Shallow copies from Clone share the wrapped entity, the SplitSounds list and the GroupItems
    /// object with the source, so writes through a clone's setters land on the same entity and
    /// list.
    /// </summary>
    public class SoundViewModel : ReactiveObject, ICloneable
    {
        /// <summary>
        /// The entity every write-through setter updates. It stays null for virtual records and for
        /// instances made with the parameterless constructor; in those cases edits only change the
        /// view model.
        /// </summary>
        private Sound _Model;
        public Sound Sound { get; set; }
        public Sound Model { get => _Model; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Returns the raw filename, not sFilename, so overrides set by UpdateRealPath do not show
        /// up here.
        /// </summary>
        public override string ToString()
        {
            return _filename;
        }
        private bool _isDimmed;
        private Int64? _id;
        private string _path;
        private string _filename;
        private string _description;
        private double? _length;
        private string _lengthStr;
        private Int64? _bit_depth;
        private Int64? _channels;
        private string _date_added;
        private Int64? _sample_rate;
        private string _type;
        private string _cd_title;
        private string _artist;
        private string _coding_history;
        private string _original_date;
        private string _originator_ref;
        private bool _is_strata = false;
        private string _originator;
        private string _timecode;
        private string _subcategory;
        private string _category;
        private string _comments;
        private string _episode;
        private string _frame_rate;
        private string _group;
        private string _library;
        private string _location;
        private string _project_name;
        private Int64? _rating;
        private string _tape;
        private string _scene;
        private Int64? _sync_point;
        private string _take;
        private string _track_title;
        private string _composer;
        private string _designer;
        private string _publisher;
        private string _folder;
        private string _genre;
        private string _keywords;
        private string _copyright;
        private string _recordist;
        private string _manufacturer;
        private string _notes;
        private string _microphone;
        private string _directory;
        private string _origination_time;
        private string _unique_id;
        private Double? _bpm;
        private string _mood;
        private string _short_id;
        private Int64? _cue_number;
        private string _style;
        private string _markers;
        private long? _is_edited;
        private long? _is_split;
        private CloudPackType _is_cloudpack;
        private string _user1;
        private string _user2;
        private string _user3;
        private string _user4;
        private string _user5;
        private string _user6;
        private string _user7;
        private string _user8;
        /// <summary>
        /// Per-channel files grouped under this sound. AddSplitSound appends to it, and
        /// SortSplitSounds replaces it with a newly built list, so outside references to the old
        /// list go stale after a sort.
        /// </summary>
        public List<SoundViewModel> SplitSounds = new List<SoundViewModel>();

        /// <summary>
        /// An empty string means no override: the sFolder and sFilename getters then derive their
        /// values from the stored path fields. UpdateRealPath is what sets them.
        /// </summary>
        private string _sFolder = "";
        private string _sFilename = "";
        private GroupItems _GroupItems = new GroupItems();

        public SoundViewModel()
        {

        }

        /// <summary>
        /// Merges a split channel's title into this sound's title and keeps the channel. Example:
        /// an empty own title and a child "Rain" give "Rain"; a second child "Rain" leaves it
        /// unchanged; a later child "Wind" gives "Rain", a new line, then "Wind". A child with a
        /// null or empty title leaves the title alone. Because track_title writes through, the
        /// merged text also reaches the entity.
        /// </summary>
        public void AddSplitSound(SoundViewModel svm)
        {
            if (this.track_title == null || this.track_title == "" || this.track_title == svm.track_title)
                this.track_title = svm.track_title;
	    else if (svm.track_title != null && svm.track_title != "")
                this.track_title += Environment.NewLine + svm.track_title;
            // The list is re-sorted only when the added child has is_split equal to 0. A null or
            // any other value leaves the children in insertion order.
            SplitSounds.Add(svm);
            // ソート
            if (svm.is_split == 0)
            {
                SortSplitSounds();
            }
        }

        /// <summary>
        /// Orders children by the channel tag in their file name (L, R, C, Lfe, Ls, Rs, Lss, Rss),
        /// with names matching none going last. Any exception from the key lookup, such as a file
        /// name shorter than eight characters, leaves SplitSounds in its previous order.
        /// </summary>
        private void SortSplitSounds()
        {
            var sortOrder = new List<string> { ".L.", ".R.", ".C.", ".Lfe.", ".Ls.", ".Rs.", ".Lss.", ".Rss." };

            try
            {
                // A new list is built and then assigned, so the field changes only when the whole
                // query succeeds.
                SplitSounds = SplitSounds
                    .OrderBy(item => GetSortIndex(item, sortOrder))
                    .ThenBy(item => item)
                    .ToList();
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// Returns the position of the first channel tag found near the end of the file name, or
        /// sortOrder.Count when none matches. Only five characters are inspected: the last eight,
        /// minus the final three, which assumes a three-letter extension. Example: "Rain.Lfe.wav"
        /// keeps ".Lfe.", which does not contain ".l." but does contain ".lfe.", so it gets index
        /// 3; "Rain.L.wav" keeps "in.L." and gets 0.
        /// </summary>
        private int GetSortIndex(SoundViewModel svm, List<string> sortOrder)
        {
            var tmp = svm.filename.Substring(svm.filename.Length - 8);
            var pattern = tmp.Remove(tmp.Length - 3, 3);
            for (int i=0; i<sortOrder.Count; i++)
            {
                // Matching is case-insensitive and tags are tried in list order. The dots on both
                // sides keep ".L." from matching ".Ls." or ".Lss.", and ".Ls." from matching
                // ".Lss.".
                if (pattern.ToLower().Contains(sortOrder[i].ToLower()))
                {
                    return i;
                }
            }

            return sortOrder.Count;
        }

        /// <summary>
        /// Builds the view model around an entity that edits will write back to. _Model is assigned
        /// first, so each property copied in the reflection loop is also written straight back into
        /// the same entity. The entity's id must be non-null, because the cast for the group lookup
        /// throws otherwise.
        /// </summary>
        public SoundViewModel(Sound model)
        {
            _Model = model;

            // Only entity properties with a same-named public property here are copied, and they
            // go through SetValue so types are converted. For example, the numeric entity timecode
            // first lands here as its text form and is then replaced below.
            Type type = model.GetType();
            PropertyInfo[] properties = type.GetProperties();
            foreach (var item in properties)
            {
                if (this.GetType().GetProperty(item.Name) != null)
                {
                    SetValue(item.Name, item.GetValue(model));
                }
            }

            // The entity's timecode is a sample count. Dividing it by the sample rate gives
            // seconds, and adding 0.5 before truncation rounds to the nearest second. Example:
            // 158,760,000 samples at 44,100 Hz is 3,600 s, shown as "01:00:00". A missing or zero
            // count or rate shows "00:00:00". The timecode setter does not write through, so the
            // entity keeps the sample count.
            long time = (long)(model.timecode ?? 0);
            long sample_rate = (long)(model.sample_rate ?? 0);
            if (sample_rate == 0 || time == 0)
            {
                timecode = "00:00:00";
            }
            else
            {
                timecode = this.StringTime2((long)((double)time / (double)sample_rate + 0.5));
            }

            // Dates are stored as yyyy-MM-dd and re-shown in the current culture's short date
            // form. Only the shown value changes: the field is set past the write-through setter,
            // so the entity keeps the stored form. Values that don't parse are left untouched.
            if (!string.IsNullOrEmpty(this.date_added) &&
                DateTime.TryParseExact(this.date_added, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out DateTime parseDateAdded))
            {
                _date_added = parseDateAdded.ToShortDateString();
            }

            if (!string.IsNullOrEmpty(this.original_date) &&
                DateTime.TryParseExact(this.original_date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out DateTime parseOriginalDate))
            {
                _original_date = parseOriginalDate.ToShortDateString();
            }

            // Group membership comes from the shared node tree singleton and is keyed by this
            // sound's id. Assigning GroupItems raises a change notification.
            var tree = elvezo.ViewModels.Tools.NodeTreeViewModel.Instance.Groups;
            this.GroupItems = new GroupItems(tree.GetGroupItems((Int64)this.id));
        }

        /// <summary>
        /// Runs the same steps as the single-argument constructor, except that when isVirtualRecord
        /// is true the entity is only read and never kept. In that case _Model stays null and Model
        /// returns null. Setters and SetValueWithModelChanging then change only this object, and
        /// is_strata reads false unless set. The id must still be non-null for the group lookup.
        /// </summary>
        public SoundViewModel(Sound model, bool isVirtualRecord)
        {
            if (!isVirtualRecord)
            {
                _Model = model;
            }

            Type type = model.GetType();
            PropertyInfo[] properties = type.GetProperties();
            foreach (var item in properties)
            {
                if (this.GetType().GetProperty(item.Name) != null)
                {
                    SetValue(item.Name, item.GetValue(model));
                }
            }

            long time = (long)(model.timecode ?? 0);
            long sample_rate = (long)(model.sample_rate ?? 0);
            if (sample_rate == 0 || time == 0)
            {
                timecode = "00:00:00";
            }
            else
            {
                timecode = this.StringTime2((long)((double)time / (double)sample_rate + 0.5));
            }

            if (!string.IsNullOrEmpty(this.date_added) &&
                DateTime.TryParseExact(this.date_added, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out DateTime parseDateAdded))
            {
                _date_added = parseDateAdded.ToShortDateString();
            }

            if (!string.IsNullOrEmpty(this.original_date) &&
                DateTime.TryParseExact(this.original_date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out DateTime parseOriginalDate))
            {
                _original_date = parseOriginalDate.ToShortDateString();
            }

            var tree = elvezo.ViewModels.Tools.NodeTreeViewModel.Instance.Groups;
            this.GroupItems = new GroupItems(tree.GetGroupItems((Int64)this.id));
        }

        /// <summary>
        /// Formats whole seconds as zero-padded hours, minutes and seconds. Example: 3725 gives
        /// h=1, m=2, s=5, so "01:02:05". Hours are not wrapped, so 360000 s prints "100:00:00".
        /// </summary>
        private string StringTime2(Int64 sec)
        {
            Int64 h = sec / 3600;
            Int64 m = (sec % 3600) / 60;
            Int64 s = sec % 60;

            string sRtn = string.Empty;
            sRtn = sRtn + h.ToString("d2") + ":" + m.ToString("d2") + ":" + s.ToString("d2");

            return sRtn;
        }

        /// <summary>
        /// Reflection read by property name. An unknown name returns null rather than throwing.
        /// </summary>
        public object GetValue(string field)
        {
            PropertyInfo propertyInfo = this.GetType().GetProperty(field);
            return propertyInfo?.GetValue(this);
        }

        /// <summary>
        /// Assigns a property by name after converting the value to its underlying non-nullable
        /// type, so a double 2020.0 becomes Int64 2020, and null clears the property. is_cloudpack
        /// is special-cased because the entity stores it as a number and Convert.ChangeType cannot
        /// produce an enum. The field must name an existing property, since an unknown name throws
        /// at the type lookup. Assignment runs the property setter, so write-through and change
        /// notifications happen too.
        /// </summary>
        public void SetValue(string field, object value)
        {
            PropertyInfo propertyInfo = this.GetType().GetProperty(field);
            Type t = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;
            object safeValue = null;
            if (field == "is_cloudpack")
            {
                safeValue = (CloudPackType)Enum.ToObject(typeof(CloudPackType), value);
            }
            else
            {
                safeValue = (value == null) ? null : Convert.ChangeType(value, t);
            }

            propertyInfo?.SetValue(this, safeValue, null);
        }

        /// <summary>
        /// Applies the same conversion and assignment as SetValue, but reads the old value first.
        /// When the comparison sees a difference, it also passes the converted value to the
        /// entity's own SetValue and returns true; otherwise it returns false. Because the setter
        /// already writes through, the entity receives the value by both routes.
        /// </summary>
        public bool SetValueWithModelChanging(string field, object value)
        {
            // 数値型同士の場合、2020.0000 と　2020の比較だと結果がFalseになるため、同じ型に変換する。
            object getValue = this.GetValue(field);

            PropertyInfo propertyInfo = this.GetType().GetProperty(field);
            Type t = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;
            object safeValue = null;
            if (field == "is_cloudpack")
            {
                safeValue = (CloudPackType)Enum.ToObject(typeof(CloudPackType), value);
            }
            else
            {
                safeValue = (value == null) ? null : Convert.ChangeType(value, t);
            }
            propertyInfo?.SetValue(this, safeValue, null);

            // On macOS the stored path carries the file name as well, so a filename change
            // rebuilds path as the old directory plus the new name. That path assignment writes
            // through to the entity too.
            if (getValue != safeValue)
            {
                // DBへの書き戻し
                _Model?.SetValue(field, safeValue);

                // mac環境でsubstPathできないファイル名のパスを正しくする
                if (field == "filename" && Utils.IsMacOS()) this.path = Path.Combine(Path.GetDirectoryName(this.path), value.ToString());

                return true;
            }

            return false;
        }

        /// <summary>
        /// Without an override, the folder is derived from GetFullPath. Encrypted or http values
        /// are returned whole, without splitting into directory and name, and a local path yields
        /// its directory; for example, "/Sounds/A.wav" gives "/Sounds". Setting "" restores the
        /// derived value.
        /// </summary>
        [XmlIgnore]
        public string sFolder
        {
            get
            {
                if (_sFolder != "") return _sFolder;

                // If previous filepaths kept in _Model are referred, they are sometimes wrong,
                // so return file paths in the view model instead of path in _Model.
                var fullPath = this.GetFullPath();
                if (string.IsNullOrEmpty(fullPath)) return "";
                if (Encryption.IsEncrypt(fullPath) || fullPath.ToLower().StartsWith("http")) return fullPath;
                return Path.GetDirectoryName(fullPath) ?? "";

            }
            set
            {
                _sFolder = value;
            }
        }

        /// <summary>
        /// Holds the override set by UpdateRealPath, such as a temporary processed file or a name
        /// taken from a download URL. Without an override it returns the stored filename.
        /// </summary>
        [XmlIgnore]
        public string sFilename
        {
            get
            {
                if (_sFilename != "") return _sFilename;
                return this.filename;
            }
            set
            {
                _sFilename = value;
            }
        }

        /// <summary>
        /// Resolves where the audio can be read and stores the result in the sFolder and sFilename
        /// overrides. The first true flag wins, in the order isReversed, isExtractedFile,
        /// isExtractedHttp; only when all three are false does the cloud-type logic run. Branches
        /// that set only sFolder keep whatever sFilename held before, or filename if it was never
        /// set. The overrides persist until reassigned.
        /// </summary>
        public void UpdateRealPath(bool isReversed, string strTempReversedFilename, string strUserID, bool isExtractedFile, bool isExtractedHttp)
        {
            if (isReversed) // フィルタ処理によってファイルが生成されたとき
            {
                // Processed output lives in the app's temporary folder under the caller-supplied
                // file name, not under the stored name.
                sFolder = Utils.GetTemPath();
                sFilename = strTempReversedFilename;
            }
            else if (isExtractedFile)
            {
                // macOS records keep the full file path in path, while other platforms keep the
                // directory in folder. Both are passed through substPath for remapping.
                if (Utils.IsMacOS()) sFolder = MainWindowViewModel.Instance.substPath(Path.GetDirectoryName(this.path));
                else sFolder = MainWindowViewModel.Instance.substPath(this.folder);
            }
            else if (isExtractedHttp)
            {
                sFolder = Utils.GetAppCPMTempPath();
            }
            else
            {
                // The server name from the license view model is the input to the server-URL
                // helpers that replace the fixed host prefixes below.
                string localStoragePath = LicenseWindowViewModel.Instance.GetServerName();
                if (Utils.IsMacOS())
                {
                    // On macOS, path is first decrypted with a fixed key, and the result decides
                    // whether the record is remote. A Trial record is treated as remote even when
                    // the decrypted text does not start with "https".
                    string temp = Encryption.Decrypt(this.path, "DEFAULT_DECRYPTION_KEY");
                    if (this.is_cloudpack == CloudPackType.Trial || (temp.Length > 0 && temp.StartsWith("https")))
                    {
                        // Known host prefixes are swapped for the server URL for this storage,
                        // with the first and second prefixes using different URL helpers. Text
                        // that matches no prefix and no marker form is used unchanged.
                        if (temp.StartsWith("https://wasabisys.com/cloudpacks"))
                        {
                            var serverUrl = Utils.GetServerUrl(localStoragePath);
                            temp = temp.Replace("https://wasabisys.com/cloudpacks", serverUrl);
                        }
                        else if (temp.StartsWith("https://wasabisys.com/bbc"))
                        {

                            var serverUrl = Utils.GetServerUrlForBBC(localStoragePath);
                            temp = temp.Replace("https://wasabisys.com/bbc", serverUrl);
                        }
                        else if (temp.StartsWith("https://s3.") && temp.Contains("cloudpacks-"))
                        {
                            // For the marker form, the text after the marker loses its first two
                            // characters and the rest is appended to the server URL. Example: if
                            // tempParts[1] is "xy/dir/A.wav", the result is the server URL
                            // followed by "/dir/A.wav". A marker with fewer than two characters
                            // after it makes Substring throw.
                            var tempParts = temp.Split("cloudpacks-");
                            var region = tempParts[1];
                            var serverUrl = Utils.GetServerUrl(localStoragePath);
                            temp = serverUrl + region.Substring(2);
                        }
                        else if (temp.StartsWith("https://s3.") && temp.Contains("bbc-"))
                        {
                            var tempParts = temp.Split("bbc-");
                            var region = tempParts[1];
                            var serverUrl = Utils.GetServerUrlForBBC(localStoragePath);
                            temp = serverUrl + region.Substring(2);
                        }
                        // sFolder may hold a whole URL that already ends in the file name;
                        // sFullPath checks for that before appending sFilename.
                        sFolder = temp;
                        sFilename = this.filename;

                        // キャッシュが存在する場合、キャッシュへのパスに書き換える
                        if (Utils.DetermineLocalCloud(Path.Combine(Utils.GetAppCPMTempPath(), sFilename))) sFolder = Utils.GetAppCPMTempPath();
                    }
                    else if (this.is_cloudpack == CloudPackType.Cloud)
                    {
                        // Cloud records are decrypted again, this time with the user's ID as the
                        // key instead of the fixed key. The host rewriting that follows matches
                        // the Trial branch.
                        temp = Encryption.Decrypt(this.path, strUserID);
                        if (temp.StartsWith("https://wasabisys.com/cloudpacks")) {
                            var serverUrl = Utils.GetServerUrl(localStoragePath);
                            temp = temp.Replace("https://wasabisys.com/cloudpacks", serverUrl);
                        }
                        else if (temp.StartsWith("https://wasabisys.com/bbc")) {
                            var serverUrl = Utils.GetServerUrlForBBC(localStoragePath);
                            temp = temp.Replace("https://wasabisys.com/bbc", serverUrl);
                        }
                        else if (temp.StartsWith("https://s3.") && temp.Contains("cloudpacks-"))
                        {
                            var tempParts = temp.Split("cloudpacks-");
                            var region = tempParts[1];
                            var serverUrl = Utils.GetServerUrl(localStoragePath);
                            temp = serverUrl + region.Substring(2);
                        }
                        else if (temp.StartsWith("https://s3.") && temp.Contains("bbc-"))
                        {
                            var tempParts = temp.Split("bbc-");
                            var region = tempParts[1];
                            var serverUrl = Utils.GetServerUrlForBBC(localStoragePath);
                            temp = serverUrl + region.Substring(2);
                        }

                        sFolder = temp;
                        sFilename = this.filename;

                        // キャッシュが存在する場合、キャッシュへのパスに書き換える
                        if (Utils.DetermineLocalCloud(Path.Combine(Utils.GetAppCPMTempPath(), sFilename))) sFolder = Utils.GetAppCPMTempPath();
                    }
                    else if (this.is_cloudpack == CloudPackType.CloudHTTP)
                    {
                        // CloudHTTP keeps the source URL in folder, and the file name is taken
                        // from that URL. Without a cached copy, sFolder is the URL itself, which
                        // sFullPath returns unchanged.
                        sFilename = Utils.GetFilenameFromUrl(this.folder);

                        // キャッシュが存在する場合、キャッシュへのパスに書き換える
                        if (Utils.DetermineLocalCloud(Path.Combine(Utils.GetAppCPMTempPath(), sFilename))) sFolder = Utils.GetAppCPMTempPath();
                        else sFolder = this.folder;
                    }
                    else if (this.is_cloudpack == CloudPackType.LocalZip)
                    {
                        // LocalZip uses the stored name and, without a cached copy, the stored
                        // folder as it is, with no substPath remapping.
                        sFilename = this.filename;

                        // キャッシュが存在する場合、キャッシュへのパスに書き換える
                        if (Utils.DetermineLocalCloud(Path.Combine(Utils.GetAppCPMTempPath(), sFilename))) sFolder = Utils.GetAppCPMTempPath();
                        else sFolder = this.folder;
                    }
                    else
                    {
                        // For plain local files on macOS, the directory of path is remapped
                        // through substPath and the stored name is kept.
                        sFolder = MainWindowViewModel.Instance.substPath(Path.GetDirectoryName(this.path));
                        sFilename = this.filename;
                    }
                }
                else
                {
                    // Other platforms run the same decision chain on folder instead of path.
                    string temp = Encryption.Decrypt(this.folder, "DEFAULT_DECRYPTION_KEY");
                    if (this.is_cloudpack == CloudPackType.Trial || (temp.Length > 0 && temp.StartsWith("https")))
                    {
                        if (temp.StartsWith("https://wasabisys.com/cloudpacks"))
                        {
                            var serverUrl = Utils.GetServerUrl(localStoragePath);
                            temp = temp.Replace("https://wasabisys.com/cloudpacks", serverUrl);
                        }
                        else if (temp.StartsWith("https://wasabisys.com/bbc"))
                        {
                            var serverUrl = Utils.GetServerUrlForBBC(localStoragePath);
                            temp = temp.Replace("https://wasabisys.com/bbc", serverUrl);
                        }
                        else if (temp.StartsWith("https://s3.") && temp.Contains("cloudpacks-"))
                        {
                            var tempParts = temp.Split("cloudpacks-");
                            var region = tempParts[1];
                            var serverUrl = Utils.GetServerUrl(localStoragePath);
                            temp = serverUrl + region.Substring(2);
                        }
                        else if (temp.StartsWith("https://s3.") && temp.Contains("bbc-"))
                        {
                            var tempParts = temp.Split("bbc-");
                            var region = tempParts[1];
                            var serverUrl = Utils.GetServerUrl(localStoragePath);
                            temp = serverUrl + region.Substring(2);
                        }
                        sFolder = temp;
                        sFilename = this.filename;

                        // キャッシュが存在する場合、キャッシュへのパスに書き換える
                        if (Utils.DetermineLocalCloud(Path.Combine(Utils.GetAppCPMTempPath(), sFilename))) sFolder = Utils.GetAppCPMTempPath();
                    }
                    else if (this.is_cloudpack == CloudPackType.Cloud)
                    {
                        // Cloud records here decrypt folder, not path, with the user's ID.
                        temp = Encryption.Decrypt(this.folder, strUserID);
                        if (temp.StartsWith("https://wasabisys.com/cloudpacks")) {
                            var serverUrl = Utils.GetServerUrl(localStoragePath);
                            temp = temp.Replace("https://wasabisys.com/cloudpacks", serverUrl);
                        }
                        else if (temp.StartsWith("https://wasabisys.com/bbc")) {
                            var serverUrl = Utils.GetServerUrlForBBC(localStoragePath);
                            temp = temp.Replace("https://wasabisys.com/bbc", serverUrl);
                        }
                        else if (temp.StartsWith("https://s3.") && temp.Contains("cloudpacks-"))
                        {
                            var tempParts = temp.Split("cloudpacks-");
                            var region = tempParts[1];
                            var serverUrl = Utils.GetServerUrl(localStoragePath);
                            temp = serverUrl + region.Substring(2);
                        }
                        else if (temp.StartsWith("https://s3.") && temp.Contains("bbc-"))
                        {
                            var tempParts = temp.Split("bbc-");
                            var region = tempParts[1];
                            var serverUrl = Utils.GetServerUrl(localStoragePath);
                            temp = serverUrl + region.Substring(2);
                        }
                        sFolder = temp;
                        sFilename = this.filename;

                        // キャッシュが存在する場合、キャッシュへのパスに書き換える
                        if (Utils.DetermineLocalCloud(Path.Combine(Utils.GetAppCPMTempPath(), sFilename))) sFolder = Utils.GetAppCPMTempPath();
                    }
                    else if (this.is_cloudpack == CloudPackType.CloudHTTP)
                    {
                        sFilename = Utils.GetFilenameFromUrl(this.folder);

                        // キャッシュが存在する場合、キャッシュへのパスに書き換える
                        if (Utils.DetermineLocalCloud(Path.Combine(Utils.GetAppCPMTempPath(), sFilename))) sFolder = Utils.GetAppCPMTempPath();
                        else sFolder = this.folder;
                    }
                    else if (this.is_cloudpack == CloudPackType.LocalZip)
                    {
                        sFilename = this.filename;

                        // キャッシュが存在する場合、キャッシュへのパスに書き換える
                        if (Utils.DetermineLocalCloud(Path.Combine(Utils.GetAppCPMTempPath(), sFilename))) sFolder = Utils.GetAppCPMTempPath();
                        else sFolder = this.folder;
                    }
                    else
                    {
                        // For plain local files on other platforms, folder is remapped through
                        // substPath.
                        sFolder = MainWindowViewModel.Instance.substPath(this.folder);
                        sFilename = this.filename;
                    }
                }
            }

            // Any backslashes in a URL folder are turned into forward slashes, so the URL that
            // sFullPath builds uses a single kind of separator.
            if (sFolder.StartsWith("http")) sFolder = sFolder.Replace(@"\", @"/");
        }

        /// <summary>
        /// Joins the overrides into the location to open, and returns "" when either sFolder or
        /// sFilename is empty. For CloudHTTP and LocalZip, an http folder already is the full URL
        /// and is returned as it is. Otherwise an existing local file at folder plus name wins, and
        /// a non-matching case falls through to the general checks below.
        /// </summary>
        [XmlIgnore]
        public string sFullPath
        {
            get
            {
                if (string.IsNullOrEmpty(sFolder) || string.IsNullOrEmpty(sFilename)) return "";

                if (this.is_cloudpack == CloudPackType.CloudHTTP)
                {
                    if (sFolder.StartsWith("http"))
                    {
                        return this.sFolder;
                    }
                    else if (System.IO.File.Exists(System.IO.Path.Combine(this.sFolder, this.sFilename)))
                    {
                        return System.IO.Path.Combine(this.sFolder, this.sFilename);
                    }
                }

                if (this.is_cloudpack == CloudPackType.LocalZip)
                {
                    if (sFolder.StartsWith("http"))
                    {
                        return this.sFolder;
                    }
                    else if (System.IO.File.Exists(System.IO.Path.Combine(this.sFolder, this.sFilename)))
                    {
                        return System.IO.Path.Combine(this.sFolder, this.sFilename);
                    }
                }

                if (sFolder.ToLower().StartsWith("http"))
                {
                    // http以降のパスはファイル名だったりファイル名でなかったりするので、その判別
                    //       http://wasabisys.com/01234567/sound/A.wav  →つけなくていい
                    //       http://wasabisys.com/01234567/sound        →つけなといけない
                    if (!sFolder.EndsWith(this.filename))
                    {
                        if (sFolder.EndsWith("/"))
                        {
                            return this.sFolder + this.sFilename;
                        }
                        else
                        {
                            return this.sFolder + "/" + this.sFilename;
                        }
                    }
                    else return this.sFolder;
                }
                else if (System.IO.File.Exists(System.IO.Path.Combine(this.sFolder, this.sFilename)))
                {
                    return System.IO.Path.Combine(this.sFolder, this.sFilename);
                }

                // Used when no file exists at the joined local path. It returns the raw stored
                // folder field, which may be a directory rather than a file.
                return this._folder;
            }
        }

        /// <summary>
        /// File name without its extension, taken from sFilename; for example, "Rain.L.wav" gives
        /// "Rain.L". A null sFilename gives null.
        /// </summary>
        [XmlIgnore]
        public string sFilenameOnly
        {
            get
            {
                string filenameOnly = Path.GetFileNameWithoutExtension(this.sFilename);
                return filenameOnly;
            }
        }

        /// <summary>
        /// Includes the leading dot, as in ".wav", and is empty when the name has no extension.
        /// </summary>
        [XmlIgnore]
        public string sExtension
        {
            get
            {
                return Path.GetExtension(this.sFilename);
            }
        }

        /// <summary>
        /// Builds the full local path from the stored fields after substPath remapping and
        /// normalizes it with Path.GetFullPath. macOS reads path (directory plus file name), while
        /// other platforms combine folder and filename. Empty inputs give "", and encrypted or http
        /// values are returned whole without remapping. sFolder derives from this when it has no
        /// override.
        /// </summary>
        public virtual string GetFullPath()
        {
            if (Utils.IsMacOS())
            {
                if (string.IsNullOrEmpty(this.path)) return "";
                if (Encryption.IsEncrypt(this.path)) return path;
                if (this.path.ToLower().StartsWith("http")) return path;
                var folderPath = MainWindowViewModel.Instance.substPath(Path.GetDirectoryName(path));
                return Path.GetFullPath(Path.Combine(folderPath, Path.GetFileName(this.path)));
            }
            else
            {
                if (string.IsNullOrEmpty(this.folder) || string.IsNullOrEmpty(this.filename)) return "";
                if (Encryption.IsEncrypt(this.folder)) return folder;
                if (this.folder.ToLower().StartsWith("http")) return folder;

                var folderPath = MainWindowViewModel.Instance.substPath(this.folder);
                return Path.GetFullPath(Path.Combine(folderPath, this.filename));
            }
        }

        /// <summary>
        /// Works like GetFullPath but skips substPath, so it returns the path as stored. It has no
        /// empty-input guard, so path, or folder and filename, should be set before calling.
        /// </summary>
        public virtual string GetFullPathWithoutRemapping()
        {
            if (Utils.IsMacOS())
            {
                if (Encryption.IsEncrypt(this.path)) return path;
                if (this.path.ToLower().StartsWith("http")) return path;
                return Path.GetFullPath(path);
            }
            else
            {
                if (Encryption.IsEncrypt(this.folder)) return folder;
                if (this.folder.ToLower().StartsWith("http")) return folder;
                return Path.GetFullPath(Path.Combine(folder, this.filename));
            }
        }

        /// <summary>
        /// Group titles joined by ":", such as "Nature:Rain", or "" when there are no groups.
        /// </summary>
        [XmlIgnore]
        public string groupStr
        {
            get
            {
                var  titles = GroupItems.Select(x => x.Title);
                if (titles == null || titles.Count() == 0) return "";
                return string.Join(":", titles.ToArray());
            }
        }

        /// <summary>
        /// Replacing the collection raises a change notification; changes inside the collection do
        /// not pass through this setter.
        /// </summary>
        [XmlIgnore]
        public GroupItems GroupItems
        {
            get { return _GroupItems; }
            set { this.RaiseAndSetIfChanged(ref _GroupItems, value); }
        }

        public bool isDimmed
        {
            get { return _isDimmed; }
            set { this.RaiseAndSetIfChanged(ref _isDimmed, value); }
        }

        /// <summary>
        /// The stored-field properties from here on follow one pattern. RaiseAndSetIfChanged
        /// updates the field and notifies only on a change, but the entity is written whenever a
        /// model exists, even when the value is equal.
        /// </summary>
        public Int64? id
        {
            get { return _id; }
            set { this.RaiseAndSetIfChanged(ref _id, value); if (_Model != null){ _Model.id = value; } }
        }

        public string path
        {
            get { return _path; }
            set { this.RaiseAndSetIfChanged(ref _path, value); if (_Model != null){ _Model.path = value; } }
        }

        public string filename
        {
            get { return _filename; }
            set { this.RaiseAndSetIfChanged(ref _filename, value); if (_Model != null){ _Model.filename = value; } }
        }

        public string description
        {
            get { return _description; }
            set { this.RaiseAndSetIfChanged(ref _description, value); if (_Model != null){ _Model.description = value; } }
        }

        /// <summary>
        /// Setting length also recomputes lengthStr through ConvertLength, so the display text
        /// follows every change, including null, which gives "unknown".
        /// </summary>
        public double? length
        {
            get { return _length; }
            set { 
                this.RaiseAndSetIfChanged(ref _length, value); if (_Model != null){ _Model.length = value; }
                this.lengthStr = ConvertLength(value);
                }
        }

        /// <summary>
        /// Display-only text derived from length; it is not stored on the entity.
        /// </summary>
        public string lengthStr
        {
            get { return _lengthStr; }
            set { this.RaiseAndSetIfChanged(ref _lengthStr, value); }
        }

        public Int64? bit_depth
        {
            get { return _bit_depth; }
            set { this.RaiseAndSetIfChanged(ref _bit_depth, value); if (_Model != null){ _Model.bit_depth = value; } }
        }

        public Int64? channels
        {
            get { return _channels; }
            set { this.RaiseAndSetIfChanged(ref _channels, value); if (_Model != null){ _Model.channels = value; } }
        }

        public string date_added
        {
            get { return _date_added; }
            set { this.RaiseAndSetIfChanged(ref _date_added, value); if (_Model != null){ _Model.date_added = value; } }
        }

        public Int64? sample_rate
        {
            get { return _sample_rate; }
            set { this.RaiseAndSetIfChanged(ref _sample_rate, value); if (_Model != null){ _Model.sample_rate = value; } }
        }

        public string type
        {
            get { return _type; }
            set { this.RaiseAndSetIfChanged(ref _type, value); if (_Model != null){ _Model.type = value; } }
        }

        public string cd_title
        {
            get { return _cd_title; }
            set { this.RaiseAndSetIfChanged(ref _cd_title, value); if (_Model != null){ _Model.cd_title = value; } }
        }

        public string artist
        {
            get { return _artist; }
            set { this.RaiseAndSetIfChanged(ref _artist, value); if (_Model != null){ _Model.artist = value; } }
        }

        public string coding_history
        {
            get { return _coding_history; }
            set { this.RaiseAndSetIfChanged(ref _coding_history, value); if (_Model != null){ _Model.coding_history = value; } }
        }

        public string original_date
        {
            get { return _original_date; }
            set { this.RaiseAndSetIfChanged(ref _original_date, value); if (_Model != null){ _Model.original_date = value; } }
        }

        public string originator_ref
        {
            get { return _originator_ref; }
            set { this.RaiseAndSetIfChanged(ref _originator_ref, value); if (_Model != null){ _Model.originator_ref = value; } }
        }

        /// <summary>
        /// Reads true when set true explicitly. Otherwise it is computed on each read from the
        /// entity's originator and location, and is true when either contains the fixed word,
        /// ignoring case. Without an entity the computed value is false. Setting false only removes
        /// the override, and the setter raises no change notification.
        /// </summary>
        public bool is_strata
        {
            get 
            {
                if (_is_strata == true)return _is_strata;

                bool flg = false;
                if (_Model == null) return flg;
                if (_Model.originator != null)flg = flg || _Model.originator.ToLower().Contains("strata");
                if (_Model.location != null) flg = flg || _Model.location.ToLower().Contains("strata");
                
                return flg;
            }

            set { _is_strata = value; }
        }

        public string originator
        {
            get { return _originator; }
            set { this.RaiseAndSetIfChanged(ref _originator, value); if (_Model != null){ _Model.originator = value; } }
        }

        /// <summary>
        /// Display text built in the constructors. Unlike the other stored fields, it is not
        /// written to the entity, whose timecode stays a sample count.
        /// </summary>
        public string timecode
        {
            get { return _timecode; }
            set { this.RaiseAndSetIfChanged(ref _timecode, value); }
        }

        public string subcategory
        {
            get { return _subcategory; }
            set { this.RaiseAndSetIfChanged(ref _subcategory, value); if (_Model != null){ _Model.subcategory = value; } }
        }

        public string category
        {
            get { return _category; }
            set { this.RaiseAndSetIfChanged(ref _category, value); if (_Model != null){ _Model.category = value; } }
        }

        public string comments
        {
            get { return _comments; }
            set { this.RaiseAndSetIfChanged(ref _comments, value); if (_Model != null){ _Model.comments = value; } }
        }

        public string episode
        {
            get { return _episode; }
            set { this.RaiseAndSetIfChanged(ref _episode, value); if (_Model != null){ _Model.episode = value; } }
        }

        public string frame_rate
        {
            get { return _frame_rate; }
            set { this.RaiseAndSetIfChanged(ref _frame_rate, value); if (_Model != null){ _Model.frame_rate = value; } }
        }

        public string group
        {
            get { return _group; }
            set { this.RaiseAndSetIfChanged(ref _group, value); if (_Model != null){ _Model.group = value; } }
        }

        public string library
        {
            get { return _library; }
            set { this.RaiseAndSetIfChanged(ref _library, value); if (_Model != null){ _Model.library = value; } }
        }

        public string location
        {
            get { return _location; }
            set { this.RaiseAndSetIfChanged(ref _location, value); if (_Model != null){ _Model.location = value; } }
        }

        public string project_name
        {
            get { return _project_name; }
            set { this.RaiseAndSetIfChanged(ref _project_name, value); if (_Model != null){ _Model.project_name = value; } }
        }

        public Int64? rating
        {
            get { return _rating; }
            set { this.RaiseAndSetIfChanged(ref _rating, value); if (_Model != null){ _Model.rating = value; } }
        }

        public string tape
        {
            get { return _tape; }
            set { this.RaiseAndSetIfChanged(ref _tape, value); if (_Model != null){ _Model.tape = value; } }
        }

        public string scene
        {
            get { return _scene; }
            set { this.RaiseAndSetIfChanged(ref _scene, value); if (_Model != null){ _Model.scene = value; } }
        }

        public Int64? sync_point
        {
            get { return _sync_point; }
            set { this.RaiseAndSetIfChanged(ref _sync_point, value); if (_Model != null){ _Model.sync_point = value; } }
        }

        public string take
        {
            get { return _take; }
            set { this.RaiseAndSetIfChanged(ref _take, value); if (_Model != null){ _Model.take = value; } }
        }

        public string track_title
        {
            get { return _track_title; }
            set { this.RaiseAndSetIfChanged(ref _track_title, value); if (_Model != null){ _Model.track_title = value; } }
        }

        public string composer
        {
            get { return _composer; }
            set { this.RaiseAndSetIfChanged(ref _composer, value); if (_Model != null){ _Model.composer = value; } }
        }

        public string designer
        {
            get { return _designer; }
            set { this.RaiseAndSetIfChanged(ref _designer, value); if (_Model != null){ _Model.designer = value; } }
        }

        public string publisher
        {
            get { return _publisher; }
            set { this.RaiseAndSetIfChanged(ref _publisher, value); if (_Model != null){ _Model.publisher = value; } }
        }

        public string folder
        {
            get { return _folder; }
            set { this.RaiseAndSetIfChanged(ref _folder, value); if (_Model != null){ _Model.folder = value; } }
        }

        public string genre
        {
            get { return _genre; }
            set { this.RaiseAndSetIfChanged(ref _genre, value); if (_Model != null){ _Model.genre = value; } }
        }

        public string keywords
        {
            get { return _keywords; }
            set { this.RaiseAndSetIfChanged(ref _keywords, value); if (_Model != null){ _Model.keywords = value; } }
        }

        public string copyright
        {
            get { return _copyright; }
            set { this.RaiseAndSetIfChanged(ref _copyright, value); if (_Model != null){ _Model.copyright = value; } }
        }

        public string recordist
        {
            get { return _recordist; }
            set { this.RaiseAndSetIfChanged(ref _recordist, value); if (_Model != null){ _Model.recordist = value; } }
        }

        public string manufacturer
        {
            get { return _manufacturer; }
            set { this.RaiseAndSetIfChanged(ref _manufacturer, value); if (_Model != null){ _Model.manufacturer = value; } }
        }

        public string notes
        {
            get { return _notes; }
            set { this.RaiseAndSetIfChanged(ref _notes, value); if (_Model != null){ _Model.notes = value; } }
        }

        public string microphone
        {
            get { return _microphone; }
            set { this.RaiseAndSetIfChanged(ref _microphone, value); if (_Model != null){ _Model.microphone = value; } }
        }

        public string directory
        {
            get { return _directory; }
            set { this.RaiseAndSetIfChanged(ref _directory, value); if (_Model != null){ _Model.directory = value; } }
        }

        public string origination_time
        {
            get { return _origination_time; }
            set { this.RaiseAndSetIfChanged(ref _origination_time, value); if (_Model != null){ _Model.origination_time = value; } }
        }

        public string unique_id
        {
            get { return _unique_id; }
            set { this.RaiseAndSetIfChanged(ref _unique_id, value); if (_Model != null){ _Model.unique_id = value; } }
        }

        public double? bpm
        {
            get { return _bpm; }
            set { this.RaiseAndSetIfChanged(ref _bpm, value); if (_Model != null){ _Model.bpm = value; } }
        }

        public string mood
        {
            get { return _mood; }
            set { this.RaiseAndSetIfChanged(ref _mood, value); if (_Model != null){ _Model.mood = value; } }
        }

        public string short_id
        {
            get { return _short_id; }
            set { this.RaiseAndSetIfChanged(ref _short_id, value); if (_Model != null){ _Model.short_id = value; } }
        }

        public Int64? cue_number
        {
            get { return _cue_number; }
            set { this.RaiseAndSetIfChanged(ref _cue_number, value); if (_Model != null){ _Model.cue_number = value; } }
        }

        public string style
        {
            get { return _style; }
            set { this.RaiseAndSetIfChanged(ref _style, value); if (_Model != null){ _Model.style = value; } }
        }

        public string markers
        {
            get { return _markers; }
            set { this.RaiseAndSetIfChanged(ref _markers, value); if (_Model != null){ _Model.markers = value; } }
        }

        public long? is_edited
        {
            get { return _is_edited; }
            set { this.RaiseAndSetIfChanged(ref _is_edited, value); if (_Model != null){ _Model.is_edited = value; } }
        }

        public long? is_split
        {
            get { return _is_split; }
            set { this.RaiseAndSetIfChanged(ref _is_split, value); if (_Model != null){ _Model.is_split = value; } }
        }

        /// <summary>
        /// The entity stores the type as a long, so the setter casts on write and SetValue converts
        /// back with Enum.ToObject.
        /// </summary>
        public CloudPackType is_cloudpack
        {
            get { return _is_cloudpack; }
            set {
                this.RaiseAndSetIfChanged(ref _is_cloudpack, value);
                if (_Model != null) { _Model.is_cloudpack = (long)value; }
            }
        }

        public string user1
        {
            get { return _user1; }
            set { this.RaiseAndSetIfChanged(ref _user1, value); if (_Model != null){ _Model.user1 = value; } }
        }

        public string user2
        {
            get { return _user2; }
            set { this.RaiseAndSetIfChanged(ref _user2, value); if (_Model != null){ _Model.user2 = value; } }
        }

        public string user3
        {
            get { return _user3; }
            set { this.RaiseAndSetIfChanged(ref _user3, value); if (_Model != null){ _Model.user3 = value; } }
        }

        public string user4
        {
            get { return _user4; }
            set { this.RaiseAndSetIfChanged(ref _user4, value); if (_Model != null){ _Model.user4 = value; } }
        }

        public string user5
        {
            get { return _user5; }
            set { this.RaiseAndSetIfChanged(ref _user5, value); if (_Model != null){ _Model.user5 = value; } }
        }

        public string user6
        {
            get { return _user6; }
            set { this.RaiseAndSetIfChanged(ref _user6, value); if (_Model != null){ _Model.user6 = value; } }
        }

        public string user7
        {
            get { return _user7; }
            set { this.RaiseAndSetIfChanged(ref _user7, value); if (_Model != null){ _Model.user7 = value; } }
        }

        public string user8
        {
            get { return _user8; }
            set { this.RaiseAndSetIfChanged(ref _user8, value); if (_Model != null){ _Model.user8 = value; } }
        }

        /// <summary>
        /// Formats seconds for display with hundredths, dropping leading zero units. Examples: 0.25
        /// gives "00.25", 5.0 gives "00:05", 5.37 gives "00:05.37", 125.5 gives "02:05.50" and
        /// 3725.5 gives "01:02:05.50". A null value, or one that TimeSpan cannot represent, throws
        /// inside the try and yields "unknown".
        /// </summary>
        private string ConvertLength(double? value)
        {
            try
            {
                var length = (double)value;
                var timeSpan = TimeSpan.FromSeconds(length);
                // Under one second with some milliseconds, only the hundredths are shown. Exactly
                // 0 has no milliseconds, fails this test and ends up as "00:00".
                if (timeSpan.Hours == 0 && timeSpan.Minutes == 0 && timeSpan.Seconds == 0 && timeSpan.Milliseconds > 0)
                {
                    //00.00
                    return string.Format("00.{0:D2}", timeSpan.Milliseconds / 10);
                }
                else if (timeSpan.Hours == 0 && timeSpan.Minutes == 0 && timeSpan.Milliseconds / 10 == 0)
                {
                    //00:00
                    return string.Format("00:{0:D2}", timeSpan.Seconds);
                }
                else if (timeSpan.Hours == 0 && timeSpan.Minutes == 0)
                {
                    //00:00.00
                    return string.Format("00:{0:D2}.{1:D2}", timeSpan.Seconds, timeSpan.Milliseconds / 10);
                }
                else
                {
                    // With minutes present, the format with hours is used only when Hours is
                    // nonzero.
                    if (timeSpan.Hours == 0)
                    {
                        //00:00.00
                        return string.Format("{0:D2}:{1:D2}.{2:D2}", timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds / 10);
                    }
                    else
                    {
                        //00:00:00.00
                        return string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D2}", timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Milliseconds / 10);
                    }
                }
            }
            catch
            {
                //エラー発生時はunknown で返す
                return "unknown";
            }
        }
    }
}

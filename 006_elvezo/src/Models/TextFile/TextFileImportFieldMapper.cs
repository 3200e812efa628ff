/*
 * Defines FieldMapping, a change-notifying pair made of a source column name from a text file
 * header and a destination field name. FieldMappings builds the default list of such pairs for one
 * of three import formats. Each setter raises PropertyChanged only when the stored value actually
 * changes, so bound controls refresh without redundant events. GetMappingForFormat builds a new
 * list on every call.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace elvezo.Models.TextFile
{
    /// <summary>
    /// Represents a mapping between a source field and a destination field
    /// </summary>
    public class FieldMapping : INotifyPropertyChanged
    {
        /// <summary>
        /// Non-null defaults mean bindings never see null before a value is set. New mappings start
        /// enabled.
        /// </summary>
        private string _sourceField = string.Empty;
        private string _destinationField = string.Empty;
        private bool _isEnabled = true;
        private List<string> _availableDestinationFields = new List<string>();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The source field name from the imported text file header
        /// </summary>
        public string SourceField
        {
            get => _sourceField;
            set
            {
                // String != compares by value, so assigning the same text raises no event.
                if (_sourceField != value)
                {
                    _sourceField = value;
                    // nameof keeps the event name in step with the property if it is renamed.
                    OnPropertyChanged(nameof(SourceField));
                }
            }
        }

        /// <summary>
        /// The destination field name to map to
        /// </summary>
        public string DestinationField
        {
            get => _destinationField;
            set
            {
                if (_destinationField != value)
                {
                    _destinationField = value;
                    OnPropertyChanged(nameof(DestinationField));
                }
            }
        }

        /// <summary>
        /// Whether this mapping is enabled/active
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        /// <summary>
        /// List of available destination fields for the dropdown
        /// </summary>
        public List<string> AvailableDestinationFields
        {
            get => _availableDestinationFields;
            set
            {
                // This is a reference comparison. A different list with the same contents still
                // raises the event, and changing the current list in place raises nothing.
                if (_availableDestinationFields != value)
                {
                    _availableDestinationFields = value;
                    OnPropertyChanged(nameof(AvailableDestinationFields));
                }
            }
        }

        public FieldMapping()
        {
        }

        /// <summary>
        /// Writes the backing fields directly, so construction raises no events. IsEnabled stays
        /// true from its initializer.
        /// </summary>
        public FieldMapping(string sourceField, string destinationField)
        {
            _sourceField = sourceField;
            _destinationField = destinationField;
        }

        /// <summary>
        /// CallerMemberName fills in the caller's member name when no argument is passed. Every
        /// caller here passes nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // With no subscribers, the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Predefined field mappings for the supported text file import formats
    /// </summary>
    public static class FieldMappings
    {
        // Default field mappings per import format
        public static List<FieldMapping> GetMappingForFormat(bool isSoundMinerFormat, bool isNetmixFormat)
        {
            // A new list is built on each call, so callers can change the returned mappings
            // without affecting later calls.
            var mappings = new List<FieldMapping>();

            // isSoundMinerFormat is tested first, so it wins when both flags are true. With both
            // false, the default format is used.
            if (isSoundMinerFormat)
            {
                // SoundMiner format
                mappings.Add(new FieldMapping("BWDescription", "description"));
                // BWDescription and Description both target description. This list does not decide
                // which one takes precedence.
                mappings.Add(new FieldMapping("Description", "description"));
                mappings.Add(new FieldMapping("Category", "category"));
                mappings.Add(new FieldMapping("SubCategory", "subcategory"));
                mappings.Add(new FieldMapping("Library", "library"));
                mappings.Add(new FieldMapping("Notes", "notes"));
                mappings.Add(new FieldMapping("Location", "location"));
                mappings.Add(new FieldMapping("Designer", "designer"));
                mappings.Add(new FieldMapping("UserComments", "comments"));
                mappings.Add(new FieldMapping("Keywords", "keywords"));
                mappings.Add(new FieldMapping("Microphone", "microphone"));
                mappings.Add(new FieldMapping("ShortID", "short_id"));
                mappings.Add(new FieldMapping("CDTitle", "cd_title"));
                mappings.Add(new FieldMapping("Manufacturer", "manufacturer"));
                mappings.Add(new FieldMapping("Scene", "scene"));
                mappings.Add(new FieldMapping("Take", "take"));
                mappings.Add(new FieldMapping("Tape", "tape"));
                mappings.Add(new FieldMapping("Rating", "rating"));
                mappings.Add(new FieldMapping("Filename", "filename"));
                // FilePath maps to path, while Pathname maps to folder.
                mappings.Add(new FieldMapping("FilePath", "path"));
                mappings.Add(new FieldMapping("Pathname", "folder"));
                mappings.Add(new FieldMapping("Composer", "composer"));
                mappings.Add(new FieldMapping("Artist", "artist"));
                mappings.Add(new FieldMapping("Mood", "mood"));
                mappings.Add(new FieldMapping("BPM", "bpm"));
            }
            else if (isNetmixFormat)
            {
                // Netmix format
                mappings.Add(new FieldMapping("bwfdescription", "description"));
                // bwfdescription and description both target description.
                mappings.Add(new FieldMapping("description", "description"));
                mappings.Add(new FieldMapping("category", "category"));
                mappings.Add(new FieldMapping("notes", "notes"));
                mappings.Add(new FieldMapping("location", "location"));
                mappings.Add(new FieldMapping("designer", "designer"));
                mappings.Add(new FieldMapping("comments", "comments"));
                mappings.Add(new FieldMapping("microphone", "microphone"));
                // Source names are stored exactly as written, so this format mixes lowercase names
                // with capitalized ones such as Recordist, ShortID, Moods and TempoBPM.
                mappings.Add(new FieldMapping("Recordist", "recordist"));
                mappings.Add(new FieldMapping("ShortID", "short_id"));
                mappings.Add(new FieldMapping("id3album", "cd_title"));
                mappings.Add(new FieldMapping("trackname", "track_title"));
                mappings.Add(new FieldMapping("librarycdpublisher", "publisher"));
                mappings.Add(new FieldMapping("id3copyright", "copyright"));
                // foldername maps to directory, while folder below maps to folder.
                mappings.Add(new FieldMapping("foldername", "directory"));
                mappings.Add(new FieldMapping("showtitle", "project_name"));
                mappings.Add(new FieldMapping("rating", "rating"));
                mappings.Add(new FieldMapping("filename", "filename"));
                mappings.Add(new FieldMapping("folder", "folder"));
                mappings.Add(new FieldMapping("composer", "composer"));
                mappings.Add(new FieldMapping("artist", "artist"));
                mappings.Add(new FieldMapping("Moods", "mood"));
                mappings.Add(new FieldMapping("TempoBPM", "bpm"));
            }
            else
            {
                // Default format (elvezo text file format)
                mappings.Add(new FieldMapping("filename", "filename"));
                // In this format most source names match their destination names exactly.
                mappings.Add(new FieldMapping("description", "description"));
                mappings.Add(new FieldMapping("category", "category"));
                mappings.Add(new FieldMapping("subcategory", "subcategory"));
                mappings.Add(new FieldMapping("path", "path"));
                mappings.Add(new FieldMapping("library", "library"));
                mappings.Add(new FieldMapping("designer", "designer"));
                mappings.Add(new FieldMapping("recordist", "recordist"));
                mappings.Add(new FieldMapping("keywords", "keywords"));
                mappings.Add(new FieldMapping("location", "location"));
                mappings.Add(new FieldMapping("notes", "notes"));
                mappings.Add(new FieldMapping("comments", "comments"));
                mappings.Add(new FieldMapping("cd_title", "cd_title"));
                mappings.Add(new FieldMapping("track_title", "track_title"));
                mappings.Add(new FieldMapping("manufacturer", "manufacturer"));
                mappings.Add(new FieldMapping("copyright", "copyright"));
                mappings.Add(new FieldMapping("project_name", "project_name"));
                mappings.Add(new FieldMapping("scene", "scene"));
                mappings.Add(new FieldMapping("take", "take"));
                mappings.Add(new FieldMapping("tape", "tape"));
                mappings.Add(new FieldMapping("rating", "rating"));
                mappings.Add(new FieldMapping("genre", "genre"));
                mappings.Add(new FieldMapping("composer", "composer"));
                mappings.Add(new FieldMapping("artist", "artist"));
                mappings.Add(new FieldMapping("mood", "mood"));
                mappings.Add(new FieldMapping("bpm", "bpm"));
                mappings.Add(new FieldMapping("path", "path"));
                mappings.Add(new FieldMapping("style", "style"));
            }

            // Every branch adds at least one mapping, so the list is never empty.
            return mappings;
        }
    }
}

using ReactiveUI;

namespace elvezo.Models
{
    /// <summary>
    /// Represents a Tweaker preset item with title and path.
    /// </summary>
    public class TweakerPresetItem : ReactiveObject
    {
        /// <summary>
        /// The fields start empty, so Title and FullPath are never null unless null is assigned.
        /// </summary>
        private string _title = string.Empty;
        private string _fullPath = string.Empty;
        private bool _isDefault = false;

        /// <summary>
        /// Display title of the preset.
        /// </summary>
        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        /// <summary>
        /// Full file path to the preset file.
        /// </summary>
        public string FullPath
        {
            get => _fullPath;
            set => this.RaiseAndSetIfChanged(ref _fullPath, value);
        }

        /// <summary>
        /// Indicates whether this is the default preset.
        /// </summary>
        public bool IsDefault
        {
            get => _isDefault;
            set => this.RaiseAndSetIfChanged(ref _isDefault, value);
        }

        /// <summary>
        /// List controls without an item template show the title. ToString returns null if Title
        /// was set to null.
        /// </summary>
        public override string ToString() => Title;
    }
}

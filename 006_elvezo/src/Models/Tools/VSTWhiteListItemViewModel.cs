using ReactiveUI;

namespace elvezo.Models.Tools
{
    /// <summary>
    /// Individual item in the VST3 white list
    /// </summary>
    public class VSTWhiteListItemViewModel : ReactiveObject
    {
        private string _Name = "";
        private bool _IsMissing = false;
        private string _DisplayName = "";

        /// <summary>
        /// The white list entry text
        /// </summary>
        public string Name
        {
            get => _Name;
            set => this.RaiseAndSetIfChanged(ref _Name, value);
        }

        /// <summary>
        /// Whether this entry is marked as missing
        /// </summary>
        public bool IsMissing
        {
            get => _IsMissing;
            set => this.RaiseAndSetIfChanged(ref _IsMissing, value);
        }

        /// <summary>
        /// Display name; falls back to Name when not set
        /// </summary>
        public string DisplayName
        {
            // The fallback is computed on read, so changing Name raises no DisplayName
            // notification.
            get => string.IsNullOrEmpty(_DisplayName) ? Name : _DisplayName;
            set => this.RaiseAndSetIfChanged(ref _DisplayName, value);
        }

        public VSTWhiteListItemViewModel(string name, bool isMissing = false)
        {
            Name = name;
            IsMissing = isMissing;
            
            // If missing, show with !! at the beginning for easy identification
            if (isMissing)
            {
                // Example: "Foo" shows as "!! Foo !!". Setting IsMissing later does not add or
                // remove the marks.
                DisplayName = $"!! {name} !!";
            }
        }

        /// <summary>
        /// Controls without an item template show the display name, marks included.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}

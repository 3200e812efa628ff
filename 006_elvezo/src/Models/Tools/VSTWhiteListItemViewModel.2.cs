/*
 * Reactive list entry for a named item with a missing flag. When built as missing, its display
 * text wraps the name in "!!" markers; otherwise the display text falls back to Name. ToString
 * returns the display text.
 */
using ReactiveUI;

namespace elvezo.Models.Tools;

public class VSTWhiteListItemViewModel : ReactiveObject
    {
        private string _Name = "";
        private string _DisplayName = "";
        private bool _IsMissing = false;

        public VSTWhiteListItemViewModel(string name, bool isMissing = false)
        {
            Name = name;
            IsMissing = isMissing;

            if (isMissing)
            {
                DisplayName = "!! " + name + " !!";
            }
        }

        public string Name
        {
            get => _Name;
            set => this.RaiseAndSetIfChanged(ref _Name, value);
        }

        public bool IsMissing
        {
            get => _IsMissing;
            set => this.RaiseAndSetIfChanged(ref _IsMissing, value);
        }

        /// <summary>
        /// An empty or null stored value shows Name, e.g. a missing "X" shows "!! X !!". Changing
        /// Name or IsMissing later neither updates this text nor raises a notification for it.
        /// </summary>
        public string DisplayName
        {
            get => !string.IsNullOrEmpty(_DisplayName) ? _DisplayName : Name;
            set => this.RaiseAndSetIfChanged(ref _DisplayName, value);
        }

        public override string ToString() => DisplayName;
    }

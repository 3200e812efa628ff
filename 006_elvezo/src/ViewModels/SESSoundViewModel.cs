/*
 * Adds a qId string and a set of URL strings for one sound on top of SoundViewModel. Each value
 * lives in a private string that starts empty, so reads return an empty string until something is
 * assigned. Most setters use ReactiveUI's RaiseAndSetIfChanged, which stores the value and raises
 * PropertyChanged only when it differs, so bound views refresh. GetFullPath makes downloadUrl the
 * path the base class reports.
 */
using System.Reactive;
using System.Reactive.Linq;
using elvezo.Models;
using elvezo.ViewModels.Documents;
using elvezo.Model.Enum;
using ReactiveUI;

namespace elvezo.ViewModels
{
    /// <summary>
    /// Same members and behaviour as PSESoundViewModel, but without the Serializable attribute.
    /// </summary>
    public class SESSoundViewModel : SoundViewModel
    {
        private string _qId = "";
        private string _oggUrl = "";
        private string _flacUrl = "";
        private string _previewUrl = "";
        private string _downloadUrl = "";
        private string _artworkUrl = "";
        private string _waveformImageUrl = "";
        private string _waveformDataUrl = "";
        public SESSoundViewModel()
        : base()
        {

        }
        public string qId
        {
            get
            {
                return _qId;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _qId, value);
            }
        }
        public string oggUrl
        {
            get
            {
                return _oggUrl;
            }
            set
            {
                // Assigns without raising PropertyChanged, so a binding on oggUrl sees the new
                // value only when it reads the property again; flacUrl's setter works the same
                // way.
                _oggUrl = value;
            }
        }
        public string flacUrl
        {
            get
            {
                return _flacUrl;
            }
            set
            {
                _flacUrl = value;
            }
        }
        public string previewUrl
        {
            get
            {
                return _previewUrl;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _previewUrl, value);
            }
        }
        public string downloadUrl
        {
            get
            {
                return _downloadUrl;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _downloadUrl, value);
            }
        }
        public string artworkUrl
        {
            get
            {
                return _artworkUrl;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _artworkUrl, value);
            }
        }
        public string waveformImageUrl
        {
            get
            {
                return _waveformImageUrl;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _waveformImageUrl, value);
            }
        }
        public string waveformDataUrl
        {
            get
            {
                return _waveformDataUrl;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _waveformDataUrl, value);
            }
        }
        /// <summary>
        /// The full path of this sound is its downloadUrl, an empty string until it is set.
        /// </summary>
        public override string GetFullPath()
        {
            return downloadUrl;
        }
    }
}

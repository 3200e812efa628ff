using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace elvezo.Model
{
    /// <summary>
    /// One tagged sound: the source file, its database row, the selected region and the playback
    /// and channel state at the moment it was tagged. Public fields, so tag lists and the transfer
    /// history are written by XmlSerializer. The file, row id, sample rate and bit depth keep the
    /// element names of older tag list files (originalFile, srcFile, srcDBId, sampleRate, bits).
    /// </summary>
    public class TagModel
    {
        [XmlElement("srcDBId")]
        public long id;
        public int tagId;
        [XmlElement("originalFile")]
        public string sFullPath;
        [XmlElement("srcFile")]
        public string sFilename;
        public string folder;
        public string directory;
        public string downloadedPath;
        public string outputFilename;
        public string tempReversedFile;
        public string soundId;
        public string libPSEId;
        public string library;

        public string description;
        public string category;
        public string subcategory;
        public string comments;
        public string trackTitle;
        public double length;
        public int channels;
        [XmlElement("sampleRate")]
        public int sample_rate;
        [XmlElement("bits")]
        public int bit_depth;
        public long sync_point;
        public long? is_cloudpack;
        public long? is_split;

        public bool isChecked;
        public bool ExistsFile;
        public bool isCloudDownloadFailed;
        public bool isSingleOnly;
        public bool isTransferClipboard;
        public bool isFalseModel;

        // Region and zoom
        public bool mrkYellowVisible;
        public bool mrkSyncVisible;
        public bool isZoomed;
        public double startSec = 0;
        public double endSec = 0;
        public double startPos = 0;
        public double endPos = 0;
        public long zoomStartBytes = 0;
        public long zoomEndBytes = 0;
        public long totalBytes = 0;
        public int frameCount = 0;

        // Playback and process
        public float pitch = 0;
        public float pitchFx = 0;
        public float speed;
        public int pitchSliderMode = 0;
        public float sliderPitchValue = 0;
        public bool isProcessStretch = false;
        public float sliderDirection = 0;
        public float sliderStretch;
        public bool isReversed = false;
        public bool isReversedRegion = false;

        // Channels
        public bool isSummed2Mono = false;
        public bool isDMixMono = false;
        public bool isDMixStereo = false;
        public bool isMono = false;
        public bool isStereo = false;
        public bool isMSDecoder = false;
        public bool isMashed;
        public bool isExtracted;
        public int extractedChanNum = 0;
        public int[] extractedChannels;
        public bool isSplitFiles = false;
        public int splitCount = 0;
        public string[] splitPaths;
        public int solo = 0;
        public bool isMuteChans01;
        public bool isMuteChans02;
        public bool isMuteChans03;
        public bool isMuteChans04;
        public bool isMuteChans05;
        public bool isMuteChans06;
        public bool isMuteChans07;
        public bool isMuteChans08;
        public bool isMuteChans09;
        public bool isMuteChans10;
        public bool isMuteChans11;
        public bool isMuteChans12;
        public bool isMuteChans13;
        public bool isMuteChans14;
        public bool isMuteChans15;
        public bool isMuteChans16;

        // The older names of the same values, still read by the transfer history view.
        public long? srcDBId => id;
        public string originalFile => sFullPath;
        public long? sampleRate => sample_rate;
        public long? bits => bit_depth;
        public long? syncpoint => sync_point;

        public TagModel()
        {
        }

        /// <summary>
        /// Copies every field of the source, so a new tag starts from the current playback,
        /// mute and pitch state. Arrays are shared with the source, not copied.
        /// </summary>
        public TagModel(TagModel source)
        {
            foreach (var field in typeof(TagModel).GetFields(BindingFlags.Instance | BindingFlags.Public))
                field.SetValue(this, field.GetValue(source));
        }

        public TagModel Clone()
        {
            return (TagModel)MemberwiseClone();
        }

        /// <summary>
        /// A region exists whenever the yellow markers are visible or the view is zoomed.
        /// </summary>
        public bool IsRegion()
        {
            return mrkYellowVisible || isZoomed;
        }

        /// <summary>
        /// Returns 0 when no downmix applies, 1 for mono and 2 for stereo. Mono wins when both
        /// flags are set, and an extracted channel always counts as mono.
        /// </summary>
        public int getDownMix()
        {
            if (isDMixMono || isExtracted)
                return 1;
            if (isDMixStereo)
                return 2;
            return 0;
        }

        /// <summary>
        /// Counts the split files that are really there (empty entries are skipped, as the player
        /// skips them); a tag that is not of split files counts none.
        /// </summary>
        public void UpdateSplitCount()
        {
            splitCount = isSplitFiles && splitPaths != null ? splitPaths.Count(p => !string.IsNullOrEmpty(p)) : 0;
        }

        /// <summary>
        /// Channels are 1-based. Any value outside 1 to 15 sets channel 16.
        /// </summary>
        public void SetMuteChan(int chan, bool isMute)
        {
            switch (chan)
            {
                case 1: isMuteChans01 = isMute; break;
                case 2: isMuteChans02 = isMute; break;
                case 3: isMuteChans03 = isMute; break;
                case 4: isMuteChans04 = isMute; break;
                case 5: isMuteChans05 = isMute; break;
                case 6: isMuteChans06 = isMute; break;
                case 7: isMuteChans07 = isMute; break;
                case 8: isMuteChans08 = isMute; break;
                case 9: isMuteChans09 = isMute; break;
                case 10: isMuteChans10 = isMute; break;
                case 11: isMuteChans11 = isMute; break;
                case 12: isMuteChans12 = isMute; break;
                case 13: isMuteChans13 = isMute; break;
                case 14: isMuteChans14 = isMute; break;
                case 15: isMuteChans15 = isMute; break;
                default: isMuteChans16 = isMute; break;
            }
        }

        public void ClearMuteChans()
        {
            for (int chan = 1; chan <= 16; chan++)
                SetMuteChan(chan, false);
        }
    }
}

/*
 * Holds audio output settings as public fields and properties in a form suited to XML
 * serialization. Per-device channel routing lives in the FreeRoutingStates dictionary, which
 * XmlSerializer skips. BeforeSerialization copies it into FreeRoutingStatesList before a save, and
 * AfterDeserialization rebuilds it from that list after a load, so callers must run them around
 * each save and load. The output device is stored by name. GetAudioDeviceIndex and
 * SetAudioDeviceIndex translate between that name and a position in AudioDeviceList, and
 * GetAudioDeviceID reaches the device ID through that same index.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using elvezo.Model;

namespace elvezo.Models.Options
{
    public class AudioOption
    {
        public int IdxSystemAudioEngine = 1;
        public int IdxPlaybackQuality;
        public int IdxChannelOrder;
        public string SystemAudioEngine = "WASAPI";
        public string OutputDevice = "";
        public string OutputDeviceCandidate = "";
        public string PlaybackQuality = "";
        public string ChannelOrder = "";
        public bool IsMonoToCenterChannel;
        public bool IsReleaseDriver;
        public bool IsExclusiveMode;
        public bool IsExclusiveModeActive;
        public bool IsAutoToggleMSDecoder;
        public bool IsFoldDownFieldRecorders;
        public int TipOffset;
        public bool IsControlPanelActive;
        public int ChannelOffset;
        public int BufferSize;
        public int OutputNameGridLength;
        public bool IsSliderBufferActive = true;
        public bool IsCmbChnlOrderActive = true;
        public double Latency = 0.04;
        public string ToolTipOutputName = "";
        public List<AudioDevice> AudioDeviceList = new List<AudioDevice>();
        public ObservableCollection<string> AudioOutputList = new ObservableCollection<string>();
        public ObservableCollection<bool> IsTBVisible = new ObservableCollection<bool>();
        public ObservableCollection<bool> IsTBChecked = new ObservableCollection<bool>();

        // Serializable copy of FreeRoutingStates
        public List<FreeRoutingDeviceStates> FreeRoutingStatesList { get; set; } = new List<FreeRoutingDeviceStates>();

        [XmlIgnore]
        public Dictionary<string, ObservableCollection<bool>> FreeRoutingStates { get; set; } = new Dictionary<string, ObservableCollection<bool>>();

        public AudioOption()
        {
            // Field initializers have already run here, so each index is looked up from the
            // default strings. FindIndex returns -1 when nothing matches, and Math.Max turns that
            // into 0. For example, PlaybackQuality "" with no entry titled "" gives index 0.
            // Values a serializer assigns after construction do not recompute these indices.
            IdxSystemAudioEngine = Math.Max(GeneralDataService.SystemEngineList.ToList().FindIndex(x => x == SystemAudioEngine), 0);
            IdxPlaybackQuality = Math.Max(GeneralDataService.PlaybackQualityList.ToList().FindIndex(x => x.Title == PlaybackQuality), 0);
            IdxChannelOrder = Math.Max(GeneralDataService.ChannelOrderList.ToList().FindIndex(x => x == ChannelOrder), 0);
            FreeRoutingStates = new Dictionary<string, ObservableCollection<bool>>();
            FreeRoutingStatesList = new List<FreeRoutingDeviceStates>();
        }

        public void BeforeSerialization()
        {
            // Clearing first keeps repeated saves from piling up duplicate entries. Each entry
            // holds the same ObservableCollection reference that the dictionary holds.
            FreeRoutingStatesList.Clear();
            foreach (var pair in FreeRoutingStates)
            {
                FreeRoutingStatesList.Add(new FreeRoutingDeviceStates { DeviceName = pair.Key, States = pair.Value });
            }
        }

        public void AfterDeserialization()
        {
            FreeRoutingStates.Clear();
            foreach (var deviceStates in FreeRoutingStatesList)
            {
                // Entries with an empty name or null States are dropped. When two entries share a
                // device name, the later one wins through the indexer assignment.
                if (!string.IsNullOrEmpty(deviceStates.DeviceName) && deviceStates.States != null)
                {
                    FreeRoutingStates[deviceStates.DeviceName] = deviceStates.States;
                }
            }
        }

        public int GetAudioDeviceIndex()
        {
            // Returns the first device whose name equals OutputDevice under ordinal,
            // case-sensitive string equality, or -1 when none matches.
            for (int i = 0; i < AudioDeviceList.Count; i++)
            {
                if (AudioDeviceList[i].DeviceName == OutputDevice)
                    return i;
            }
            return -1;
        }

        public void SetAudioDeviceIndex(int idx)
        {
            // An index of -1 or one past the end clears the selection to "" instead of throwing.
            if (idx == -1 || idx > AudioDeviceList.Count - 1)
            {
                OutputDevice = "";
                return;
            }
            OutputDevice = AudioDeviceList[idx].DeviceName;
        }

        public int GetAudioDeviceID()
        {
            // Requires OutputDevice to match an entry. Otherwise the index is -1 and the list
            // indexer throws ArgumentOutOfRangeException.
            return AudioDeviceList[GetAudioDeviceIndex()].DeviceID;
        }
    }
}

/*
 * Holds the root of a saved Tweaker preset: a name, a version string defaulting to "1.0",
 * local-time creation and modification stamps set at construction, the slot list, and a
 * compact-mode flag. It also holds a MIDI device index that defaults to -1.
 */
using System;
using System.Collections.Generic;

namespace elvezo.Models
{
    /// <summary>
    /// Serializable preset container for Tweaker slots.
    /// </summary>
    public class TweakerPreset
    {
        public string PresetName { get; set; } = string.Empty;
        public string Version { get; set; } = "1.0";
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        public DateTime ModifiedDate { get; set; } = DateTime.Now;
        public List<TweakerSlotPresetData> Slots { get; set; } = new List<TweakerSlotPresetData>();
        public int SelectedMidiDeviceIndex { get; set; } = -1;
        public bool IsCompactMode { get; set; }
    }
}

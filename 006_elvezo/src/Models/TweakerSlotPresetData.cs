/*
 * Holds the settings of one Tweaker slot in a preset. The defaults are volume 0.8, pan 0.0, a key
 * range of 0 to 127 with root note 60, and Direction and LoopMode as integer 0. The trigger
 * position starts at 0.0 and the region spans 0.0 to 1.0, each paired with a flag that defaults to
 * false.
 */
namespace elvezo.Models
{
    /// <summary>
    /// Serializable slot data for Tweaker presets.
    /// </summary>
    public class TweakerSlotPresetData
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public double Volume { get; set; } = 0.8;
        public double Pan { get; set; } = 0.0;
        public bool IsSolo { get; set; } = false;
        public bool IsMuted { get; set; } = false;
        public int LowKey { get; set; } = 0;
        public int HighKey { get; set; } = 127;
        public int RootNote { get; set; } = 60;
        public int Direction { get; set; } = 0;
        public int LoopMode { get; set; } = 0;
        public double TriggerPosition { get; set; } = 0.0;
        public bool HasTriggerMarker { get; set; } = false;
        public double RegionStart { get; set; } = 0.0;
        public double RegionEnd { get; set; } = 1.0;
        public bool HasRegion { get; set; } = false;
    }
}

namespace elvezo.Theme;

/// <summary>
/// App-wide menu states the info strip's menus bind to: the checked level of the meter range menu, the volume setup
/// (A to E) and the channel modes (stereo, mid/side, left or right solo).
/// </summary>
public static class Application_Theme
{
    public static bool MultySelectMenuItem2 { get; set; }
    public static bool VolumeSetupA { get; set; } = true;
    public static bool VolumeSetupB { get; set; }
    public static bool VolumeSetupC { get; set; }
    public static bool VolumeSetupD { get; set; }
    public static bool VolumeSetupE { get; set; }
    public static bool AudioLeftChannelSolo { get; set; }
    public static bool AudioRightChannelSolo { get; set; }
    public static bool Duophonic { get; set; } = true;
    public static bool MidSide { get; set; } = true;
}

/*
 * Holds the editing state of one sound on top of SoundViewModel as public fields: waveform
 * selection and zoom positions, downmix and channel flags, sixteen mute flags, pitch, stretch,
 * trim and fade values, and a sixteen-slot VST rack. Every constructor runs the base constructor
 * and then InitVSTRack, so the rack arrays come out non-null and non-empty. The methods turn flags
 * into simple answers, such as a downmix code from getDownMix or an active region from IsRegion,
 * or set and clear mute flags by channel number.
 */
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using Newtonsoft.Json;
using ReactiveUI;

namespace elvezo.ViewModels;

public class TagViewModel2 : SoundViewModel
{
    // UI
    public string tempReversedFile;
    public string downloadedPath;
    public string outputFilename;
    public string soundId;
    public string libPSEId;
    public bool isZoomed;
    public double waveformWidth = 0;
    public double downPosition = 0;
    public double upPosition = 0;
    public double rangeIn = 0;
    public double rangeOut = 0;
    public double rangeInXCoor = 0;
    public double rangeOutXCoor = 0;
    public bool isReversed = false;
    public bool isReversedRegion = false;
    public bool isSummed2Mono = false;
    public bool isDMixMono = false;
    public bool isDMixStereo = false;
    public bool isMono = false;
    public bool isStereo = false;
    public bool isSplitFiles = false;
    public bool isFalseModel = false;
    public bool isMashed;
    public long totalBytes = 0;
    public int frameCount = 0;
    public bool isExtracted;
    public int solo = 0;
    /// <summary>
    /// One mute flag per channel, 1 to 16; SetMuteChan writes them by number and ClearMuteChans
    /// resets all of them.
    /// </summary>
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
    public bool isMSDecoder = false;
    public string[] splitPaths;
    public int splitCount = 0;
    public int extractedChanNum = 0;
    public int pitchSliderMode = 0;
    public int[] extractedChannels;
    public float pitch = 0;
    public float speed;
    public float sliderPitchValue = 0;
    public bool isProcessStretch = false;
    public float pitchFx = 0;
    public float sliderDirection = 0;
    public float sliderStretch;
    public double trimBegin;
    public double trimEnd;
    public double fadeInDuration;
    public double fadeOutDuration;
    public bool isChecked;
    public bool mrkYellowVisible;
    public bool mrkSyncVisible;
    public double startSec = 0;
    public double endSec = 0;
    public double startPos = 0;
    public double endPos = 0;

    public long zoomStartBytes = 0;
    public long zoomEndBytes = 0;
    
    // VST Rack Fields (16 slots)
    public string[] vstNames = new string[16];
    /// <summary>
    /// Together with vstNames these arrays run in parallel: index i in each of the four describes
    /// rack slot i, 0 to 15.
    /// </summary>
    public string[] vstPaths = new string[16];
    public bool[] vstByPasses = new bool[16];
    public string[] vstFxps = new string[16];

    /// <summary>
    /// Field initializers have already created the four rack arrays with 16 elements, so
    /// InitVSTRack changes them only if they are null or empty.
    /// </summary>
    public TagViewModel2() : base()
    {
        InitVSTRack();
    }

    public TagViewModel2(Sound model) : base(model)
    {
        InitVSTRack();
    }
    public TagViewModel2(Sound model, bool isVirtualRecord) : base(model, isVirtualRecord)
    {
        InitVSTRack();
    }

    /// <summary>
    /// Returns a downmix code: 0 when no mono downmix, stereo downmix or extraction flag is set, 1
    /// when mono downmix or extraction is set, and 2 only for stereo downmix alone; with isDMixMono
    /// and isDMixStereo both true the result is 1.
    /// </summary>
    public int getDownMix()
    {
        if (!isDMixMono && !isDMixStereo && !isExtracted)
        {
            return 0;
        }

        if (isDMixMono || isExtracted)
        {
            return 1;
        }
        if (isDMixStereo)
        {
            return 2;
        }

        return 0;
    }

    /// <summary>
    /// Returns the inherited filename, so a list that displays items by ToString shows that name.
    /// </summary>
    public override string ToString()
    {
        return filename;
    }

    /// <summary>
    /// A region counts as active when the yellow marker is shown or the waveform is zoomed; either
    /// flag alone is enough.
    /// </summary>
    public bool IsRegion()
    {
        if(mrkYellowVisible || isZoomed)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Channels 1 to 15 map to their own flag; every other value, including 0, negatives and
    /// anything above 16, falls to the default and sets isMuteChans16, so SetMuteChan(20, true)
    /// mutes channel 16.
    /// </summary>
    public void SetMuteChan(int chan, bool isMute)
    {
        switch (chan)
        {
            case 1:
                isMuteChans01 = isMute;
                break;
            case 2:
                isMuteChans02 = isMute;
                break;
            case 3:
                isMuteChans03 = isMute;
                break;
            case 4:
                isMuteChans04 = isMute;
                break;
            case 5:
                isMuteChans05 = isMute;
                break;
            case 6:
                isMuteChans06 = isMute;
                break;
            case 7:
                isMuteChans07 = isMute;
                break;
            case 8:
                isMuteChans08 = isMute;
                break;
            case 9:
                isMuteChans09 = isMute;
                break;
            case 10:
                isMuteChans10 = isMute;
                break;
            case 11:
                isMuteChans11 = isMute;
                break;
            case 12:
                isMuteChans12 = isMute;
                break;
            case 13:
                isMuteChans13 = isMute;
                break;
            case 14:
                isMuteChans14 = isMute;
                break;
            case 15:
                isMuteChans15 = isMute;
                break;
            default:
                isMuteChans16 = isMute;
                break;
        }
    }

    public void ClearMuteChans()
    {
        isMuteChans01 = false;
        isMuteChans02 = false;
        isMuteChans03 = false;
        isMuteChans04 = false;
        isMuteChans05 = false;
        isMuteChans06 = false;
        isMuteChans07 = false;
        isMuteChans08 = false;
        isMuteChans09 = false;
        isMuteChans10 = false;
        isMuteChans11 = false;
        isMuteChans12 = false;
        isMuteChans13 = false;
        isMuteChans14 = false;
        isMuteChans15 = false;
        isMuteChans16 = false;
    }
    
    /// <summary>
    /// A null array becomes a new 16-element one whose string entries stay null, while an empty
    /// array becomes 16 entries set to empty strings or false. An array of any other length,
    /// shorter or longer than 16, is kept as it is.
    /// </summary>
    public void InitVSTRack()
    {
        if (vstNames == null) vstNames = new string[16];
        if (vstPaths == null) vstPaths = new string[16];
        if (vstFxps == null) vstFxps = new string[16];
        if (vstByPasses == null) vstByPasses = new bool[16];

        // Initialize to empty strings if lengths are 0
        if (vstNames.Length == 0) { vstNames = new string[16]; for (int i = 0; i < 16; i++) vstNames[i] = ""; }
        if (vstPaths.Length == 0) { vstPaths = new string[16]; for (int i = 0; i < 16; i++) vstPaths[i] = ""; }
        if (vstFxps.Length == 0) { vstFxps = new string[16]; for (int i = 0; i < 16; i++) vstFxps[i] = ""; }
        if (vstByPasses.Length == 0) { vstByPasses = new bool[16]; for (int i = 0; i < 16; i++) vstByPasses[i] = false; }
    }

}

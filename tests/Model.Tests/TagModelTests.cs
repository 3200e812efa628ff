/*
 * Exercises TagModel through XML round trips, mute-channel flags, down-mix choice, split-file
 * counting and region detection. The first test reads elements in the older layout and expects the
 * values to surface under the newer property names. After a save and reload, it expects the older
 * names to still read the same values.
 */
using System.IO;
using System.Xml.Serialization;
using elvezo.Model;

namespace Model.Tests;

public class TagModelTests
{
    /// <summary>
    /// XmlSerializer builds its serialization code per type, so one static instance is shared by
    /// every test here.
    /// </summary>
    private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(TagModel));

    [Fact]
    public void ReadsTagListEntriesWrittenInTheOlderLayoutAndKeepsItsOwnOnSave()
    {
        // The shape the tag list import writes for an older list entry.
        const string legacy =
            "<TagModel><srcDBId>7</srcDBId><rowId>0</rowId><originalFile>/snd/Rain.wav</originalFile>" +
            "<description>Rain</description><length>2.5</length><channels>2</channels>" +
            "<srcFile>Rain.wav</srcFile><sampleRate>48000</sampleRate><bits>24</bits><folder>/snd</folder></TagModel>";

        // The legacy elements are expected to map onto newer properties: originalFile to
        // sFullPath, srcFile to sFilename, srcDBId to id, sampleRate to sample_rate and bits to
        // bit_depth.
        var imported = (TagModel)Serializer.Deserialize(new StringReader(legacy));

        Assert.Equal("/snd/Rain.wav", imported.sFullPath);
        Assert.Equal("Rain.wav", imported.sFilename);
        Assert.Equal(7, imported.id);
        Assert.Equal(48000, imported.sample_rate);
        Assert.Equal(24, imported.bit_depth);

        // Channel 3 is muted and two split paths are set before saving, so the round trip also
        // covers a mute flag and an array.
        imported.SetMuteChan(3, true);
        imported.splitPaths = new[] { "/snd/Rain.L.wav", "/snd/Rain.R.wav" };
        var saved = new StringWriter();
        Serializer.Serialize(saved, imported);
        var reloaded = (TagModel)Serializer.Deserialize(new StringReader(saved.ToString()));

        Assert.Equal("/snd/Rain.wav", reloaded.originalFile);
        Assert.Equal(48000, reloaded.sampleRate);
        Assert.True(reloaded.isMuteChans03);
        Assert.Equal(imported.splitPaths, reloaded.splitPaths);
    }

    [Fact]
    public void MuteChannelsOutsideOneToFifteenGoToSixteenAndClearResetsAll()
    {
        var tag = new TagModel();
        tag.SetMuteChan(1, true);
        tag.SetMuteChan(15, true);
        // Channel 0 lies outside 1 to 15, so it is expected to set the channel 16 flag rather than
        // be dropped.
        tag.SetMuteChan(0, true);

        Assert.True(tag.isMuteChans01);
        Assert.True(tag.isMuteChans15);
        Assert.True(tag.isMuteChans16);
        Assert.False(tag.isMuteChans02);

        tag.ClearMuteChans();
        Assert.False(tag.isMuteChans01 || tag.isMuteChans15 || tag.isMuteChans16);
    }

    [Fact]
    public void DownMixIsMonoWhenExtractedOrMonoElseStereoElseNone()
    {
        // Traced by case: no flag gives 0, stereo alone gives 2, and mono or extracted takes
        // priority over stereo and gives 1.
        Assert.Equal(0, new TagModel().getDownMix());
        Assert.Equal(2, new TagModel { isDMixStereo = true }.getDownMix());
        Assert.Equal(1, new TagModel { isDMixStereo = true, isDMixMono = true }.getDownMix());
        Assert.Equal(1, new TagModel { isDMixStereo = true, isExtracted = true }.getDownMix());
    }

    [Fact]
    public void SplitCountCountsOnlyPresentSplitFilesOfASplitTag()
    {
        // splitCount starts at 9 to show that it is recomputed, not added to. The empty middle
        // entry is skipped, so 3 paths give 2.
        var tag = new TagModel { isSplitFiles = true, splitPaths = new[] { "/a.L.wav", "", "/a.R.wav" }, splitCount = 9 };
        tag.UpdateSplitCount();
        Assert.Equal(2, tag.splitCount);

        // With isSplitFiles off, the count is expected to be 0 even though the paths are still
        // set.
        tag.isSplitFiles = false;
        tag.UpdateSplitCount();
        Assert.Equal(0, tag.splitCount);
    }

    [Fact]
    public void ARegionIsMarkedOrZoomed()
    {
        // Start and end seconds alone do not make a region. A visible yellow marker or a zoom
        // does.
        Assert.False(new TagModel { startSec = 1, endSec = 2 }.IsRegion());
        Assert.True(new TagModel { mrkYellowVisible = true }.IsRegion());
        Assert.True(new TagModel { isZoomed = true }.IsRegion());
    }
}

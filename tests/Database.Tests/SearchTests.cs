/*
 * Runs searches over six sounds in three categories through two calls: OnGetFTSSoundAsyncEx2, the
 * full-text path, and OnGetSoundAsync. Fts and Like reduce each result to sorted filenames plus
 * the reported count, so tests can compare against fixed lists. Query text supports plain words,
 * exclusion with "-", OR or "||", and quoted phrases. Field filters are SearchModel values with an
 * optional condition such as "contains" or a comparison.
 */
using elvezo.Database.Domain.Entities;
using elvezo.Model;

namespace Database.Tests;

public class SearchTests : IDisposable
{
    private readonly Catalogue _cat = new();
    private static readonly KeyValuePair<string, SearchModel>[] NoFilter = Array.Empty<KeyValuePair<string, SearchModel>>();

    public SearchTests()
    {
        // A constructor cannot await, so it blocks on Wait. xUnit builds one instance per test, so
        // each test gets its own fresh catalogue and disposes it.
        _cat.AddSounds(
            Catalogue.NewSound("/lib/weather", "rain_heavy.wav", "Heavy rain on roof", "WEATHER"),
            Catalogue.NewSound("/lib/weather", "rain_light.wav", "Light rain in forest", "WEATHER"),
            Catalogue.NewSound("/lib/weather", "storm.wav", "Thunder and rain storm", "WEATHER"),
            Catalogue.NewSound("/lib/doors", "slam.wav", "Wooden door slam", "DOORS"),
            Catalogue.NewSound("/lib/doors", "creak.wav", "Metal door creak", "DOORS"),
            Catalogue.NewSound("/lib/animals", "dog.wav", "Dog barking", "ANIMALS")).Wait();
    }

    public void Dispose() => _cat.Dispose();

    // The app searches with the same query text in each of its search fields.
    private static KeyValuePair<string, string>[] Query(string text) =>
        new[] { KeyValuePair.Create("description", text), KeyValuePair.Create("filename", text) };

    private (List<string> files, long count) Fts(string text, params KeyValuePair<string, SearchModel>[] filters)
    {
        // Empty text sends an empty query array, not fields holding empty strings, and that lists
        // every sound.
        var (data, count) = _cat.Db.OnGetFTSSoundAsyncEx2(text.Length == 0 ? Array.Empty<KeyValuePair<string, string>>() : Query(text), filters, 100, true);
        return (data.AsEnumerable().Select(s => s.filename).OrderBy(f => f).ToList(), count);
    }

    private async Task<(List<string> files, long count)> Like(string text, params KeyValuePair<string, SearchModel>[] filters)
    {
        var (data, count) = await _cat.Db.OnGetSoundAsync(Query(text), filters, 100, false);
        return (data.Select(s => s.filename).OrderBy(f => f).ToList(), count);
    }

    /// <summary>
    /// Each case expects sorted filenames and a count equal to their number. "-" excludes a word,
    /// "||" and OR unite results, quotes keep a phrase together, and uppercase DOOR still matches
    /// lowercase text.
    /// </summary>
    [Theory]
    [InlineData("rain", "rain_heavy.wav rain_light.wav storm.wav")]
    [InlineData("rain forest", "rain_light.wav")]
    [InlineData("rain -thunder", "rain_heavy.wav rain_light.wav")]
    [InlineData("door || thunder", "creak.wav slam.wav storm.wav")]
    [InlineData("door OR thunder", "creak.wav slam.wav storm.wav")]
    [InlineData("\"door slam\"", "slam.wav")]
    [InlineData("DOOR", "creak.wav slam.wav")]
    public void FullTextQueryFindsTheMatchingSoundsWithTheirCount(string query, string expected)
    {
        var (files, count) = Fts(query);

        Assert.Equal(expected.Split(' '), files);
        Assert.Equal(files.Count, count);
    }

    [Fact]
    public async Task LikeSearchHonoursWordsAndExclusions()
    {
        var (files, count) = await Like("rain -thunder");

        Assert.Equal(new[] { "rain_heavy.wav", "rain_light.wav" }, files);
        Assert.Equal(2, count);

        Assert.Equal(new[] { "rain_heavy.wav" }, (await Like("rain -thunder -forest")).files);
        // OR binds tighter than the implied AND: (door or thunder) and (rain or dog) holds only
        // for storm.
        Assert.Equal(new[] { "storm.wav" }, (await Like("door OR thunder rain OR dog")).files);
    }

    [Fact]
    public async Task FiltersNarrowTheSearch()
    {
        // A category filter with no text lists just the two DOORS sounds. Combined with text at
        // the next step, the filter narrows the result to creak.
        var (doors, doorCount) = Fts("", KeyValuePair.Create("category", new SearchModel("DOORS")));
        Assert.Equal(new[] { "creak.wav", "slam.wav" }, doors);
        Assert.Equal(2, doorCount);

        var (creak, _) = Fts("creak", KeyValuePair.Create("category", new SearchModel("DOORS")));
        Assert.Equal(new[] { "creak.wav" }, creak);

        // The second SearchModel argument sets the condition, and "contains" finds storm inside
        // the description.
        var (storms, _) = Fts("", KeyValuePair.Create("description", new SearchModel("storm", "contains")));
        Assert.Equal(new[] { "storm.wav" }, storms);

        var importId = await _cat.Db.AddImport(new Import { ImportName = "Animals", FolderPath = "/lib/animals" });
        await _cat.Db.AddImportSoundIdsByPaths(importId, new[] { "/lib/animals/dog.wav" });
        // The import filter takes the import id as text and keeps only the sounds linked to that
        // import.
        var (inImport, importCount) = Fts("", KeyValuePair.Create("import", new SearchModel(importId.ToString())));
        Assert.Equal(new[] { "dog.wav" }, inImport);
        Assert.Equal(1, importCount);
    }

    [Fact]
    public async Task ASampleRateBlockWithGreaterOrLessThanComparesTheRate()
    {
        var sounds = new[] { ("air_44k.wav", 44100L), ("air_48k.wav", 48000L), ("air_96k.wav", 96000L) }.Select(x =>
        {
            var s = Catalogue.NewSound("/lib/air", x.Item1, "Room tone");
            s.sample_rate = x.Item2;
            return s;
        }).ToArray();
        await _cat.AddSounds(sounds);

        // "> 44100" keeps 48k and 96k. "<= 48000" with the text "tone" keeps 44k and 48k. "="
        // keeps only 48k.
        Assert.Equal(new[] { "air_48k.wav", "air_96k.wav" }, Fts("", KeyValuePair.Create("sample_rate", new SearchModel("44100", ">"))).files);
        Assert.Equal(new[] { "air_44k.wav", "air_48k.wav" }, Fts("tone", KeyValuePair.Create("sample_rate", new SearchModel("48000", "<="))).files);
        Assert.Equal(new[] { "air_48k.wav" }, Fts("", KeyValuePair.Create("sample_rate", new SearchModel("48000", "="))).files);
    }

    [Fact]
    public void EmptyQueryListsEverythingAndMalformedQueryFindsNothing()
    {
        var (all, allCount) = Fts("");
        Assert.Equal(6, all.Count);
        Assert.Equal(6, allCount);

        // An unterminated quote returns no rows and a zero count instead of throwing.
        var (none, noneCount) = Fts("\"rain");
        Assert.Empty(none);
        Assert.Equal(0, noneCount);
    }
}

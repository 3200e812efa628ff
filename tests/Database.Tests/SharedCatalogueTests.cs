/*
 * Exercises LSDBProvider.Instance, one shared provider object opened on a plain file in a fresh
 * temp folder for each test. Each test closes it and deletes the folder in finally, so the next
 * test opens a new, empty file. The tests cover linking and removing imports, full-text search,
 * field filters written as boolean expressions, and copying another catalogue in. They also cover
 * cleaning up cloud packs and the search path chosen by passing false as the last argument.
 */
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Model;

namespace Database.Tests;

public class SharedCatalogueTests
{
    [Fact]
    public async Task SharedProviderOpensAPlainFileAddsAndSearches()
    {
        var folder = Directory.CreateTempSubdirectory("elvezo-shared-").FullName;
        var path = Path.Combine(folder, "shared.db");
        var db = LSDBProvider.Instance;
        try
        {
            db.Open(path);
            // The provider reports ready as soon as Open returns on a new file.
            Assert.True(db.IsReady());
            Assert.True(await db.IsDBEmpty());

            var importId = await db.AddImport(new Import { ImportName = "Shared", FolderPath = "/lib" });
            // Both adds run in one transaction, which is committed before the import is linked.
            db.BeginTransaction();
            await db.AddSound(Catalogue.NewSound("/lib", "rain.wav", "Heavy rain on roof"));
            await db.AddSound(Catalogue.NewSound("/lib", "wind.wav", "Cold wind"));
            db.CommitTransaction();
            // After this call, both sounds count as part of the import.
            await db.AddImportSoundId(importId.ToString(), "1");

            var (found, count) = await db.OnGetFTSSoundAsync(new[] { KeyValuePair.Create("description", "rain") }, Array.Empty<KeyValuePair<string, SearchModel>>(), 100);
            Assert.Equal(1, count);
            Assert.Equal("rain.wav", Assert.Single(found).filename);
            Assert.Equal(2, await db.OnGetTotalCount());
            Assert.Equal(2, (await db.OnGetAllSoundInImport(importId)).Count);

            // Removing the import deletes its sounds as well, so the file reads as empty again.
            await db.RemoveImport(importId);
            Assert.True(await db.IsDBEmpty());
        }
        finally
        {
            db.Close();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// In a filter value, "||" unites results, "-" excludes a word or a quoted phrase, and
    /// parentheses group terms. Both the "has either" and "contains" conditions are used. A
    /// trailing "||" with nothing after it is ignored, so "rain ||" acts as plain "rain".
    /// </summary>
    [Theory]
    [InlineData("rain || wind", "has either", "rain.wav shower.wav wind.wav")]
    [InlineData("rain -roof", "contains", "shower.wav")]
    [InlineData("(rain || wind) cold", "contains", "wind.wav")]
    [InlineData("rain -\"rain shower\"", "contains", "rain.wav")]
    [InlineData("wind || \"rain shower\"", "has either", "shower.wav wind.wav")]
    [InlineData("rain ||", "contains", "rain.wav shower.wav")]
    public async Task SharedProviderFiltersAFieldByABooleanExpression(string value, string condition, string expected)
    {
        var folder = Directory.CreateTempSubdirectory("elvezo-shared-").FullName;
        var db = LSDBProvider.Instance;
        try
        {
            db.Open(Path.Combine(folder, "shared.db"));
            await db.AddSound(Catalogue.NewSound("/lib", "rain.wav", "Heavy rain on roof"));
            await db.AddSound(Catalogue.NewSound("/lib", "shower.wav", "Light rain shower"));
            await db.AddSound(Catalogue.NewSound("/lib", "wind.wav", "Cold wind"));
            await db.AddSound(Catalogue.NewSound("/lib", "door.wav", "Door slam"));

            var filter = KeyValuePair.Create("description", new SearchModel(value, condition));
            // There is no search text, only the filter, and the count must equal the number of
            // rows returned.
            var (found, count) = db.OnGetFTSSoundAsyncEx2(Array.Empty<KeyValuePair<string, string>>(), new[] { filter }, 100);

            Assert.Equal(expected.Split(' '), found.Select(s => s.filename).OrderBy(f => f));
            Assert.Equal(found.Count(), count);
        }
        finally
        {
            db.Close();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task SharedProviderLinksEverySoundOfAnotherCatalogueToTheNewImport()
    {
        using var source = new Catalogue("source.db");
        await source.AddSounds(Catalogue.NewSound("/ext", "a.wav", "alpha"), Catalogue.NewSound("/ext", "b.wav", "beta"));
        var folder = Directory.CreateTempSubdirectory("elvezo-shared-").FullName;
        var db = LSDBProvider.Instance;
        try
        {
            db.Open(Path.Combine(folder, "shared.db"));
            // Every sound of the source file must end up linked to the import created here.
            var (importId, _) = await db.CreateImportFromDB(source.Path, "External");

            Assert.Equal(new[] { "a.wav", "b.wav" }, (await db.OnGetAllSoundInImport(importId)).Select(s => s.filename).OrderBy(f => f));
        }
        finally
        {
            db.Close();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task SharedProviderCleanUpRemovesThePacksWithTheirSounds()
    {
        var folder = Directory.CreateTempSubdirectory("elvezo-shared-").FullName;
        var pack = Path.Combine(folder, "ABC-123.db");
        // The pack file gets the current schema and one sound. Its name matches the "ABC-123"
        // passed when it is added to the open catalogue, and that call must return nonzero.
        Assert.True(DBUtils.CreateDatabase(pack));
        Catalogue.Execute(pack, "INSERT INTO sound(path, filename, description, length, bit_depth, channels, date_added, sample_rate, folder, type) " +
                                "VALUES('/packs/drops.wav', 'drops.wav', 'pack drops', 1, 24, 2, '2024-01-01', 48000, '/packs', 'WAV')");
        var db = LSDBProvider.Instance;
        try
        {
            db.Open(Path.Combine(folder, "shared.db"));
            await db.AddSound(Catalogue.NewSound("/lib", "own.wav", "own sound"));
            Assert.NotEqual(0, await db.AddCPDBToCurrentDB(pack, "EU Central", "Rain Pack", "ABC-123", folder, "Maker", "2024-02-02", "Rain", "", "7"));

            // Cleanup removes the pack along with its sound. own.wav was added directly and stays,
            // leaving a total of 1.
            await db.CleanUpOrphansAsync();

            Assert.Empty(await db.OnGetCloudPackAllAsync());
            Assert.Equal(1, await db.OnGetTotalCount());
        }
        finally
        {
            db.Close();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task SharedProviderSkipsALoneHyphenInTheSearchText()
    {
        var folder = Directory.CreateTempSubdirectory("elvezo-shared-").FullName;
        var db = LSDBProvider.Instance;
        try
        {
            db.Open(Path.Combine(folder, "shared.db"));
            await db.AddSound(Catalogue.NewSound("/lib", "rain.wav", "Heavy rain on roof"));
            await db.AddSound(Catalogue.NewSound("/lib", "shower.wav", "Light rain shower"));

            // The hyphen stands alone, so it is skipped instead of excluding roof. The text then
            // reads as rain and roof, which only rain.wav holds.
            var (found, count) = db.OnGetFTSSoundAsyncEx2(new[] { KeyValuePair.Create("description", "rain - roof") }, Array.Empty<KeyValuePair<string, SearchModel>>(), 100);

            Assert.Equal("rain.wav", Assert.Single(found).filename);
            Assert.Equal(1, count);
        }
        finally
        {
            db.Close();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task SharedProviderLikeSearchNarrowsTheTextByAFilterThatHoldsOr()
    {
        var folder = Directory.CreateTempSubdirectory("elvezo-shared-").FullName;
        var db = LSDBProvider.Instance;
        try
        {
            db.Open(Path.Combine(folder, "shared.db"));
            await db.AddSound(Catalogue.NewSound("/lib", "rain.wav", "Heavy rain on roof"));
            await db.AddSound(Catalogue.NewSound("/lib", "shower.wav", "Light rain shower"));
            await db.AddSound(Catalogue.NewSound("/lib", "wind.wav", "Cold wind"));

            // The search text "rain" with a description filter "roof || wind" that must contain.
            var filter = KeyValuePair.Create("description", new SearchModel("roof || wind", "contains"));
            // Passing false takes the other search path. The text and the filter combine as rain
            // and (roof or wind), which leaves only rain.wav.
            var (found, count) = db.OnGetFTSSoundAsyncEx2(new[] { KeyValuePair.Create("description", "rain") }, new[] { filter }, 100, false);

            Assert.Equal("rain.wav", Assert.Single(found).filename);
            Assert.Equal(1, count);
        }
        finally
        {
            db.Close();
            Directory.Delete(folder, true);
        }
    }

    [Theory]
    // An uppercase word that holds AND stays one word; a negated term after OR is left out.
    [InlineData("sand.wav", "SANDPAPER on wood", "bags.wav", "Paper bags", "SANDPAPER")]
    [InlineData("shower.wav", "Light rain shower", "rain.wav", "Heavy rain on roof", "rain OR -roof")]
    public async Task SharedProviderLikeSearchFindsOnlyTheMatchingSound(string match, string matchText, string other, string otherText, string query)
    {
        var folder = Directory.CreateTempSubdirectory("elvezo-shared-").FullName;
        var db = LSDBProvider.Instance;
        try
        {
            db.Open(Path.Combine(folder, "shared.db"));
            await db.AddSound(Catalogue.NewSound("/lib", match, matchText));
            await db.AddSound(Catalogue.NewSound("/lib", other, otherText));

            // Passing false routes the query through the non-full-text path, and each case must
            // find exactly one sound.
            var (found, count) = db.OnGetFTSSoundAsyncEx2(new[] { KeyValuePair.Create("description", query) }, Array.Empty<KeyValuePair<string, SearchModel>>(), 100, false);

            Assert.Equal(match, Assert.Single(found).filename);
            Assert.Equal(1, count);
        }
        finally
        {
            db.Close();
            Directory.Delete(folder, true);
        }
    }
}

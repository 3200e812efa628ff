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
            Assert.True(db.IsReady());
            Assert.True(await db.IsDBEmpty());

            var importId = await db.AddImport(new Import { ImportName = "Shared", FolderPath = "/lib" });
            db.BeginTransaction();
            await db.AddSound(Catalogue.NewSound("/lib", "rain.wav", "Heavy rain on roof"));
            await db.AddSound(Catalogue.NewSound("/lib", "wind.wav", "Cold wind"));
            db.CommitTransaction();
            await db.AddImportSoundId(importId.ToString(), "1");

            var (found, count) = await db.OnGetFTSSoundAsync(new[] { KeyValuePair.Create("description", "rain") }, Array.Empty<KeyValuePair<string, SearchModel>>(), 100);
            Assert.Equal(1, count);
            Assert.Equal("rain.wav", Assert.Single(found).filename);
            Assert.Equal(2, await db.OnGetTotalCount());
            Assert.Equal(2, (await db.OnGetAllSoundInImport(importId)).Count);

            await db.RemoveImport(importId);
            Assert.True(await db.IsDBEmpty());
        }
        finally
        {
            db.Close();
            Directory.Delete(folder, true);
        }
    }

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
}

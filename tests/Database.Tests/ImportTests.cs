/*
 * Follows imports through their lifecycle: numbering new imports, linking sounds by id and by full
 * path, dropping sounds a rescan found missing, merging one import into another, and deleting an
 * import together with its sounds. A second test copies every sound of a separate catalogue file
 * into this one as a new import.
 */
using elvezo.Database.Domain.Entities;

namespace Database.Tests;

public class ImportTests
{
    [Fact]
    public async Task AddLinkRescanCombineAndRemoveImports()
    {
        using var cat = new Catalogue();
        var first = await cat.Db.AddImport(new Import { ImportName = "Weather", FolderPath = "/lib/weather" });
        var second = await cat.Db.AddImport(new Import { ImportName = "Doors", FolderPath = "/lib/doors" });
        // On an empty catalogue, new imports take ids 1 and 2 in insert order.
        Assert.Equal((1, 2), (first, second));

        await cat.AddSounds(
            Catalogue.NewSound("/lib/weather", "rain.wav", "rain"),
            Catalogue.NewSound("/lib/weather", "wind.wav", "wind"),
            Catalogue.NewSound("/lib/weather", "hail.wav", "hail"));
        // The check below expects all three weather sounds in the first import after this single
        // call.
        await cat.Db.AddImportSoundId(first.ToString(), "1");
        // This is read before slam is added, so it is the id slam receives, as the Max check
        // confirms.
        var doorsFrom = await cat.Db.GetSoundMaxId() + 1;
        await cat.AddSounds(Catalogue.NewSound("/lib/doors", "slam.wav", "door slam"));
        // Linking by full path puts hail in the second import as well, while it stays in the
        // first.
        await cat.Db.AddImportSoundIdsByPaths(second, new[] { "/lib/doors/slam.wav", "/lib/weather/hail.wav" });
        Assert.Equal(3, (await cat.Db.OnGetImportAllSoundAsync(first)).Count);
        Assert.Equal(new[] { "hail.wav", "slam.wav" }, (await cat.Db.OnGetAllSoundInImport(second)).Select(s => s.filename).OrderBy(f => f));
        Assert.Equal(doorsFrom, (await cat.Db.OnGetAllSoundInImport(second)).Max(s => s.id));

        // A rescan of the first import found wind and hail missing: wind goes, hail stays for the
        // second import and only loses its link to the first.
        var missing = (await cat.Db.OnGetAllSoundInImport(first)).Where(s => s.filename != "rain.wav").ToArray();
        // Wind belongs only to the first import and is deleted. Hail is still linked to the second
        // import, so only its link to the first is dropped.
        await cat.Db.RemoveMissingSoundForRescan(missing, Array.Empty<ImportSound>(), first);
        cat.Db.Reload();
        Assert.Equal(new[] { "rain.wav" }, (await cat.Db.OnGetAllSoundInImport(first)).Select(s => s.filename));
        Assert.Equal(new[] { "hail.wav", "rain.wav", "slam.wav" }, (await cat.Db.OnGetAllRecords()).Select(s => s.filename).OrderBy(f => f));

        // Combining moves the second import's links into the first and joins the two folder roots
        // with "$$$". One import remains, holding rain, hail and slam.
        await cat.Db.CombineImport(second, first);
        var imports = await cat.Db.OnGetImportAllAsync();
        Assert.Equal("/lib/weather$$$/lib/doors", Assert.Single(imports).FolderPath);
        Assert.Equal(3, (await cat.Db.OnGetAllSoundInImport(first)).Count);

        // Removing the last import deletes its sounds and links, leaving both tables empty.
        await cat.Db.RemoveImport(first);
        Assert.Empty(await cat.Db.OnGetImportAllAsync());
        Assert.Equal(0, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sound"));
        Assert.Equal(0, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM imports_sound"));
    }

    [Fact]
    public async Task AnotherCatalogueIsBroughtInAsANewImport()
    {
        using var source = new Catalogue("source.db");
        await source.AddSounds(Catalogue.NewSound("/ext", "a.wav", "alpha"), Catalogue.NewSound("/ext", "b.wav", "beta"));

        using var cat = new Catalogue();
        await cat.AddSounds(Catalogue.NewSound("/lib", "own.wav", "own"));
        // firstId is the id of the first copied sound. It is 2 because own.wav already holds 1,
        // and the total becomes 3.
        var (importId, firstId) = await cat.Db.CreateImportFromDB(source.Path, "External");

        Assert.Equal(2, firstId);
        Assert.Equal("External", Assert.Single(await cat.Db.OnGetImportAllAsync(), i => i.idImport == importId).ImportName);
        Assert.Equal(new[] { "a.wav", "b.wav" }, (await cat.Db.OnGetAllSoundInImport(importId)).Select(s => s.filename).OrderBy(f => f));
        Assert.Equal(3, await cat.Db.OnGetTotalCount());
    }
}

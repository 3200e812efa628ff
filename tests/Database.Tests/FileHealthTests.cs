/*
 * Builds small catalogues on disk and checks the file-health queries. One query reports sound rows
 * whose file does not exist, another reports rows that repeat another row's full path. Relinking a
 * single path and remapping a root folder both rewrite the stored paths. Each test creates a
 * disposable Catalogue and adds sounds and imports through its database object. It then reads
 * results back through that object or with raw SQL against the catalogue file. FullPath gives each
 * health query the path to check by joining a sound's folder and filename.
 */
using elvezo.Database.Domain.Entities;

namespace Database.Tests;

public class FileHealthTests
{
    private static string FullPath(Sound s) => Path.Combine(s.folder, s.filename);

    [Fact]
    public async Task MissingAndDuplicateFilesAreFoundAndRelinked()
    {
        using var cat = new Catalogue();
        var lib = Directory.CreateDirectory(cat.File("lib")).FullName;
        File.WriteAllText(Path.Combine(lib, "here.wav"), "x");
        await cat.AddSounds(
            Catalogue.NewSound(lib, "here.wav", "present"),
            Catalogue.NewSound(lib, "gone.wav", "missing"),
            Catalogue.NewSound(lib, "here.wav", "present twice"));
        var importId = await cat.Db.AddImport(new Import { ImportName = "Lib", FolderPath = lib });
        // Only sound 1 is linked to the import by id, yet the import-scoped checks below expect
        // the same ids as the catalogue-wide ones.
        await cat.Db.AddImportSoundId(importId.ToString(), "1");

        // Sound 2 is the only row whose file was never written. Sound 3 names the same file as
        // sound 1, and the later id, 3, is the one reported as the duplicate.
        Assert.Equal(new List<long> { 2 }, await cat.Db.GetMissingFileIds(FullPath, null));
        Assert.Equal(new List<long> { 2 }, await cat.Db.GetMissingFileIdsInImport(importId, FullPath, null));
        Assert.Equal(new List<long> { 3 }, await cat.Db.GetDuplicateFileIds(FullPath, null));
        Assert.Equal(new List<long> { 3 }, await cat.Db.GetDuplicateFileIdsInImport(importId, FullPath, null));

        var moved = Directory.CreateDirectory(cat.File("moved")).FullName;
        File.WriteAllText(Path.Combine(moved, "gone.wav"), "x");
        // The stored path moves from the old full path to one whose file exists, so nothing is
        // reported missing afterwards.
        await cat.Db.OnRelinkSoundPaths(Path.Combine(lib, "gone.wav"), Path.Combine(moved, "gone.wav"));
        Assert.Empty(await cat.Db.GetMissingFileIds(FullPath, null));
    }

    [Fact]
    public async Task RemappingMovesSoundsAndImportRootsToTheNewPlace()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(
            Catalogue.NewSound("/old/sfx/rain", "rain.wav", "rain"),
            Catalogue.NewSound("/other/sfx", "wind.wav", "wind"));
        // FolderPath holds two roots joined by "$$$", and remapping must rewrite only the one that
        // matches.
        await cat.Db.AddImport(new Import { ImportName = "Old", FolderPath = "/old/sfx$$$/other/sfx" });

        Assert.True(await cat.Db.OnRemapping("/old/sfx", "/new/sfx"));

        var rain = (await cat.Db.OnGetAllRecords()).Single(s => s.filename == "rain.wav");
        // Rain's folder "/old/sfx/rain" starts with "/old/sfx", so it becomes "/new/sfx/rain" and
        // its path follows. Wind under "/other/sfx" keeps its folder.
        Assert.Equal(("/new/sfx/rain/rain.wav", "/new/sfx/rain"), (rain.path, rain.folder));
        Assert.Equal(1, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sound WHERE folder='/new/sfx/rain'"));
        Assert.Equal(1, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sound WHERE folder='/other/sfx'"));
        Assert.Equal("/new/sfx$$$/other/sfx", Assert.Single(await cat.Db.OnGetImportAllAsync()).FolderPath);
    }

    [Fact]
    public async Task RemappingRewritesOnlyTheLeadingRoot()
    {
        using var cat = new Catalogue();
        // The folder "/old/rain/old" contains "/old" twice. Only the leading occurrence is
        // replaced, giving "/new/rain/old" and not "/new/rain/new".
        await cat.AddSounds(Catalogue.NewSound("/old/rain/old", "rain.wav", "old rain"));
        await cat.Db.AddImport(new Import { ImportName = "Old", FolderPath = "/old/rain/old" });

        Assert.True(await cat.Db.OnRemapping("/old", "/new"));

        var rain = Assert.Single(await cat.Db.OnGetAllRecords());
        Assert.Equal(("/new/rain/old/rain.wav", "/new/rain/old"), (rain.path, rain.folder));
        Assert.Equal("/new/rain/old", Assert.Single(await cat.Db.OnGetImportAllAsync()).FolderPath);
    }
}

/*
 * Tests CopyCollectionDataToNewDB, which copies the rows whose full paths are in the given set
 * into another catalogue file and returns how many rows it copied. Each export target is first
 * created with DBUtils.CreateDatabase, and the test waits for its completion callback before
 * copying. The last test shows that a copy into a file without catalogue tables returns 0 and that
 * a following export on the same provider still works.
 */
using elvezo.Database;

namespace Database.Tests;

public class ExportTests
{
    [Fact]
    public async Task SelectedSoundsAreCopiedIntoANewCatalogueFile()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(
            Catalogue.NewSound("/lib/weather", "rain.wav", "Heavy rain"),
            Catalogue.NewSound("/lib/weather", "wind.wav", "Cold wind"),
            Catalogue.NewSound("/lib/doors", "slam.wav", "Door slam"));
        var export = cat.File("Collection.db");

        // As the collection menu does: create the file, then copy the collection's files into it.
        var created = new TaskCompletionSource();
        // CreateDatabase reports completion through the callback, so the test awaits the
        // TaskCompletionSource; WaitAsync throws a TimeoutException after thirty seconds instead
        // of hanging.
        DBUtils.CreateDatabase(export, false, () => created.SetResult());
        await created.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The set holds full paths, folder plus filename, as NewSound built them.
        var copied = await cat.Db.CopyCollectionDataToNewDB(export, new HashSet<string> { "/lib/weather/rain.wav", "/lib/doors/slam.wav" });

        Assert.Equal(2, copied);
        Assert.Equal(2, Catalogue.Scalar(export, "SELECT count(*) FROM sound"));
        // The export's v_sound index is filled too: the prefix query rain* matches only the rain
        // row.
        Assert.Equal(1, Catalogue.Scalar(export, "SELECT count(*) FROM v_sound WHERE v_sound MATCH 'rain*'"));
        // The source catalogue still holds all three sounds, so copying does not move them.
        Assert.Equal(3, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sound"));
    }

    [Fact]
    public async Task OnlyTheSelectedFilesAreCopiedWhenNamesRepeatAcrossFolders()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(
            Catalogue.NewSound("/lib/day", "birds.wav", "Birds at dawn"),
            Catalogue.NewSound("/lib/night", "birds.wav", "Birds at dusk"),
            Catalogue.NewSound("/lib/night", "owl.wav", "Owl"));
        var export = cat.File("Collection.db");
        var created = new TaskCompletionSource();
        DBUtils.CreateDatabase(export, false, () => created.SetResult());
        await created.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // Both folders hold a birds.wav, so matching on filename alone would copy both birds rows;
        // matching on full path copies the dawn birds and the owl, which makes 2.
        Assert.Equal(2, await cat.Db.CopyCollectionDataToNewDB(export, new HashSet<string> { "/lib/day/birds.wav", "/lib/night/owl.wav" }));
        Assert.Equal(0, Catalogue.Scalar(export, "SELECT count(*) FROM sound WHERE description='Birds at dusk'"));
    }

    [Fact]
    public async Task AnExportIntoAFileWithoutCatalogueTablesDoesNotBlockTheNextExport()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(Catalogue.NewSound("/lib/weather", "rain.wav", "Heavy rain"));

        // NotCreated.db has no catalogue tables, so nothing is copied and the call returns 0.
        Assert.Equal(0, await cat.Db.CopyCollectionDataToNewDB(cat.File("NotCreated.db"), new HashSet<string> { "/lib/weather/rain.wav" }));

        var export = cat.File("Collection.db");
        var created = new TaskCompletionSource();
        DBUtils.CreateDatabase(export, false, () => created.SetResult());
        await created.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The next export into a properly created file still copies its one row.
        Assert.Equal(1, await cat.Db.CopyCollectionDataToNewDB(export, new HashSet<string> { "/lib/weather/rain.wav" }));
    }
}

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
        DBUtils.CreateDatabase(export, false, () => created.SetResult());
        await created.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var copied = await cat.Db.CopyCollectionDataToNewDB(export, new HashSet<string> { "/lib/weather/rain.wav", "/lib/doors/slam.wav" });

        Assert.Equal(2, copied);
        Assert.Equal(2, Catalogue.Scalar(export, "SELECT count(*) FROM sound"));
        Assert.Equal(1, Catalogue.Scalar(export, "SELECT count(*) FROM v_sound WHERE v_sound MATCH 'rain*'"));
        Assert.Equal(3, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sound"));
    }
}

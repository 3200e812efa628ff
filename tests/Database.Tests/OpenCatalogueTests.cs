/*
 * Checks how catalogues open. A missing file is created empty in the current layout, and records
 * survive a close and reopen. Count reads issued at once from many threads on one open catalogue
 * all succeed. DBUtils.CreateDatabase makes a file that contains the v_sound full-text table.
 */
using elvezo.Database;
using elvezo.Database.Infrastructure;

namespace Database.Tests;

public class OpenCatalogueTests
{
    [Fact]
    public async Task NewFileIsCreatedOpenedAndKeepsItsRecordsAcrossReopen()
    {
        using var cat = new Catalogue("not-yet.db");
        Assert.True(File.Exists(cat.Path));
        Assert.True(await cat.Db.IsDBEmpty());
        // A freshly created file is not taken for the old layout.
        Assert.False(DBUtils.IsOldDB(cat.Path));

        await cat.AddSounds(Catalogue.NewSound("/lib/rain", "rain_01.wav", "Heavy rain on roof"));
        cat.Db.Reload();
        Assert.Equal(1, await cat.Db.OnGetTotalCount());

        cat.Close();
        cat.Open();
        Assert.False(await cat.Db.IsDBEmpty());
        Assert.Equal("Heavy rain on roof", (await cat.Db.OnGetAllRecords()).Single().description);
    }

    [Fact]
    public async Task CountsReadOnSeveralThreadsAtOnceAllSucceed()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(Catalogue.NewSound("/lib/rain", "rain_01.wav", "Heavy rain on roof"));

        // All 32 Task.Run calls share one database object, and each must return the single row.
        var counts = await Task.WhenAll(Enumerable.Range(0, 32).Select(_ => Task.Run(() => cat.Db.OnGetTotalCount())));

        Assert.All(counts, count => Assert.Equal(1, count));
    }

    [Fact]
    public void CreateDatabaseMakesACurrentSchemaThatOpensThroughDbFactory()
    {
        using var cat = new Catalogue();
        var other = cat.File("made.db");

        Assert.True(DBUtils.CreateDatabase(other));
        Assert.False(DBUtils.IsOldDB(other));
        Assert.Equal(1, Catalogue.Scalar(other, "SELECT count(*) FROM sqlite_master WHERE name='v_sound'"));
        // The FTS table can be rebuilt on the open catalogue.
        DbFactory.Inst.RepaireDBForFTS();
        Assert.Equal(1, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sqlite_master WHERE name='v_sound'"));
    }
}

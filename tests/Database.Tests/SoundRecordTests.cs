/*
 * Exercises the sound catalogue end to end. Sounds are added through the test Catalogue helper,
 * then read, edited, searched and deleted through its Db. Each step is checked by counts, some
 * read through Db and some straight from the sound table with Catalogue.Scalar.
 */
namespace Database.Tests;

public class SoundRecordTests
{
    [Fact]
    public async Task AddEditDeleteSoundsAndCountsFollow()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(
            Catalogue.NewSound("/lib/a", "door_open.wav", "Door opens slowly"),
            Catalogue.NewSound("/lib/a", "door_close.wav", "Door closes"),
            Catalogue.NewSound("/lib/b", "rain.wav", "Rain on window"));
        Assert.Equal(3, await cat.Db.OnGetTotalCount());
        // In a new catalogue holding three sounds the highest id is 3.
        Assert.Equal(3, await cat.Db.GetSoundMaxId());

        var rain = (await cat.Db.OnGetAllRecords()).Single(s => s.filename == "rain.wav");
        rain.description = "Storm rain on window";
        rain.is_edited = 1;
        await cat.Db.OnUpdateSound(rain);
        Assert.Equal("Storm rain on window", Assert.Single(await cat.Db.OnGetEditedRecordsAsync()).description);
        // The full-text index follows the edit.
        var (found, count) = await cat.Db.OnGetFTSSoundAsync(new[] { KeyValuePair.Create("description", "storm") }, Array.Empty<KeyValuePair<string, elvezo.Model.SearchModel>>(), 100);
        Assert.Equal(1, count);
        Assert.Equal(rain.id, found.Single().id);

        var doors = (await cat.Db.OnGetAllRecords()).Where(s => s.filename.StartsWith("door")).Select(s => s.id.Value).ToList();
        await cat.Db.OnRemoveSoundWithIds(doors);
        // Reload runs before the count so that OnGetTotalCount is read after the deletion. The raw
        // SQL count then confirms the rows are gone from the file itself.
        cat.Db.Reload();
        Assert.Equal(1, await cat.Db.OnGetTotalCount());
        Assert.Equal(1, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sound"));
    }

    [Fact]
    public async Task UpdatingSeveralSoundsInOneBatchSavesThemAll()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(
            Catalogue.NewSound("/lib", "a.wav", "one"),
            Catalogue.NewSound("/lib", "b.wav", "two"));
        var sounds = (await cat.Db.OnGetAllRecords()).ToList();
        foreach (var sound in sounds)
        {
            sound.category = "FOLEY";
        }

        // Both sounds go into one OnUpdateSounds call. The FOLEY count must be 2, so a batch that
        // saved only one row fails here.
        await cat.Db.OnUpdateSounds(sounds);

        Assert.Equal(2, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sound WHERE category='FOLEY'"));
    }
}

/*
 * A sound counts as junk only when no import, collection or cloud pack links to it. Of four
 * sounds, three get one such link each through raw SQL written while the catalogue is closed.
 * Exactly one sound is therefore counted and then removed.
 */
namespace Database.Tests;

public class JunkRecordsTests
{
    [Fact]
    public async Task SoundsLinkedToNoImportGroupOrCloudPackAreCountedAndRemoved()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(
            Catalogue.NewSound("/lib", "rain.wav", "Heavy rain"),
            Catalogue.NewSound("/lib", "wind.wav", "Cold wind"),
            Catalogue.NewSound("/lib", "bird.wav", "Bird"),
            Catalogue.NewSound("/lib", "door.wav", "Door"));
        cat.Close();
        long first = Catalogue.Scalar(cat.Path, "SELECT MIN(id) FROM sound");
        Catalogue.Execute(cat.Path,
            $"INSERT INTO imports_sound(idImport, idSound) VALUES (1, {first});" +
            $"INSERT INTO groups_sound(idGroup, idSound) VALUES (1, {first + 1});" +
            $"INSERT INTO cloudpacks_sound(idCloudPack, idSound) VALUES (1, {first + 2});");
        cat.Open();

        Assert.Equal(1, await cat.Db.GetJunkIDs());
        // The value returned is the number of deleted rows, and it matches the count just read.
        Assert.Equal(1, await cat.Db.RemoveJunkRecords());
        Assert.Equal(0, await cat.Db.GetJunkIDs());
        cat.Close();
        Assert.Equal(3, Catalogue.Scalar(cat.Path, "SELECT COUNT(*) FROM sound"));
        cat.Open();
    }
}

/*
 * Covers the DBUtils maintenance calls. These include detecting and converting a catalogue in the
 * old layout, clearing local records and vacuuming. They also include repair, backup and table
 * listing, which report through callbacks. Completion turns each callback into an awaitable task
 * with a 60-second limit, so a callback that never fires fails the test instead of hanging it.
 * MakeOldCatalogue writes the old layout by hand, with three sounds, two imports, one group and
 * their links.
 */
using elvezo.Database;

namespace Database.Tests;

public class MaintenanceTests
{
    /// <summary>
    /// The group column is bracketed because GROUP is an SQL keyword. In this layout each sound
    /// carries its group as plain text.
    /// </summary>
    private const string OldSoundColumns = "id INTEGER PRIMARY KEY, path TEXT, filename TEXT, description TEXT, length REAL, bit_depth INTEGER, channels INTEGER, date_added DATE, sample_rate INTEGER, type TEXT, cd_title TEXT, artist TEXT, coding_history TEXT, original_date TEXT, originator_ref TEXT, originator TEXT, timecode INTEGER, subcategory TEXT, category TEXT, comments TEXT, episode TEXT, frame_rate TEXT, [group] TEXT, library TEXT, location TEXT, project_name TEXT, rating REAL NOT NULL DEFAULT 3, tape TEXT, scene TEXT, sync_point INTEGER NOT NULL DEFAULT 0, take TEXT, track_title TEXT, composer TEXT, designer TEXT, publisher TEXT, folder TEXT, genre TEXT, keywords TEXT, copyright TEXT, recordist TEXT, manufacturer TEXT, notes TEXT, microphone TEXT, directory TEXT, hide_me INTEGER";

    /// <summary>
    /// TrySetResult lets a repeated callback pass without throwing. WaitAsync faults the task with
    /// a TimeoutException once 60 seconds pass.
    /// </summary>
    private static Task<T> Completion<T>(Action<Action<T>> start)
    {
        var done = new TaskCompletionSource<T>();
        start(result => done.TrySetResult(result));
        return done.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    private static void MakeOldCatalogue(string path)
    {
        // Sound 1's group text 'Fav' matches the group named 'Fav', so after conversion it appears
        // in groups_sound. Sound 3 sits under the cloud-pack import and folder.
        Catalogue.Execute(path, $"CREATE TABLE sound ({OldSoundColumns});" +
            "CREATE TABLE imports (idImport INTEGER PRIMARY KEY, DateAdded DATE, ImportName TEXT, FolderPath TEXT, idGroup INTEGER, isDimmed INTEGER, useDriveId INTEGER);" +
            "CREATE TABLE groups (idGroup INTEGER PRIMARY KEY, GroupName TEXT, Color INTEGER, isDimmed INTEGER);" +
            "CREATE TABLE imports_sound (id INTEGER PRIMARY KEY, idImport INTEGER, idSound INTEGER);" +
            "INSERT INTO sound(id, path, filename, description, length, bit_depth, channels, date_added, sample_rate, [group], folder) VALUES" +
            " (1, '/lib/rain.wav', 'rain.wav', 'Heavy rain', 2, 24, 2, '2020-01-01', 48000, 'Fav', '/lib')," +
            " (2, '/lib/wind.wav', 'wind.wav', 'Cold wind', 3, 24, 2, '2020-01-01', 48000, '', '/lib')," +
            " (3, '/packs/BBC-000/bird.wav', 'bird.wav', 'Free pack bird', 1, 16, 2, '2020-01-01', 44100, '', '/packs/BBC-000');" +
            "INSERT INTO imports VALUES (1, '2020-01-01', 'Library', '/lib', 0, 0, 0), (2, '2020-01-02', 'CloudPack-Birds', '/packs/BBC-000', 0, 0, 0);" +
            "INSERT INTO imports_sound(idImport, idSound) VALUES (1, 1), (1, 2), (2, 3);" +
            "INSERT INTO groups VALUES (1, 'Fav', 3, 0);");
    }

    [Fact]
    public async Task OldCatalogueIsConvertedThenClearedAndVacuumed()
    {
        using var cat = new Catalogue();
        var oldDb = cat.File("old.db");
        var newDb = cat.File("converted.db");
        MakeOldCatalogue(oldDb);

        Assert.True(DBUtils.IsOldDB(oldDb));
        Assert.True(DBUtils.ConvertOldDB(oldDb, newDb));

        Assert.False(DBUtils.IsOldDB(newDb));
        // The free cloud-pack import and its sound are left behind; the rest is indexed and linked.
        Assert.Equal(2, Catalogue.Scalar(newDb, "SELECT count(*) FROM sound"));
        Assert.Equal("Library", Catalogue.Text(newDb, "SELECT group_concat(ImportName) FROM imports"));
        // The converted import's DateScanned takes the value of the old DateAdded.
        Assert.Equal("2020-01-01", Catalogue.Text(newDb, "SELECT DateScanned FROM imports"));
        // v_sound is the full-text table, and the prefix query 'rain*' finds the one rain sound.
        Assert.Equal(1, Catalogue.Scalar(newDb, "SELECT count(*) FROM v_sound WHERE v_sound MATCH 'rain*'"));
        Assert.Equal(1, Catalogue.Scalar(newDb, "SELECT idSound FROM groups_sound"));

        // Sound 2 comes from a cloud pack: clearing the local records keeps it and its collection link.
        Catalogue.Execute(newDb, "INSERT INTO cloudpacks_sound(idCloudPack, idSound) VALUES (1, 2); INSERT INTO groups_sound(id, idGroup, idSound) VALUES (10, 1, 2);");
        // ClearAllLocalRecords reports only through its callback, so the test waits on it before
        // reading the file.
        await Completion<bool>(done => DBUtils.ClearAllLocalRecords(newDb, () => done(true)));

        Assert.Equal(2, Catalogue.Scalar(newDb, "SELECT id FROM sound"));
        // Only the link with id 10, which points at the pack sound, is left, and group_concat of a
        // single id reads back as 10.
        Assert.Equal(10, Catalogue.Scalar(newDb, "SELECT group_concat(id) FROM groups_sound"));
        Assert.Equal(0, Catalogue.Scalar(newDb, "SELECT count(*) FROM imports"));
        Assert.Equal(0, Catalogue.Scalar(newDb, "SELECT count(*) FROM imports_sound"));

        // Writes 200 rows of 4000 hex characters and then drops the table, leaving free pages
        // behind. A freelist_count of zero afterwards shows the vacuum reclaimed them.
        Catalogue.Execute(newDb, "CREATE TABLE filler(x TEXT); INSERT INTO filler SELECT hex(randomblob(2000)) FROM (WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 200) SELECT i FROM n); DROP TABLE filler;");
        Assert.True(Catalogue.Scalar(newDb, "PRAGMA freelist_count") > 0);
        await Completion<bool>(done => DBUtils.RunVacuum(newDb, () => done(true)));
        Assert.Equal(0, Catalogue.Scalar(newDb, "PRAGMA freelist_count"));
    }

    [Fact]
    public async Task RepairAndBackupRunTheSqliteTool()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(Catalogue.NewSound("/lib", "rain.wav", "Heavy rain"));
        var backup = cat.File("backup.db");

        // The recovered catalogue replaces the file and keeps its rows.
        var recovered = await Completion<string>(done => DBUtils.RepairDatabase(cat.Path, done));
        // The repair callback reports "Repaired: " followed by the catalogue path.
        Assert.Equal("Repaired: " + cat.Path, recovered);
        Assert.Equal(1, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sound"));

        // The backup callback fires once the copy is written, and the copy holds the one sound
        // row.
        await Completion<string>(done => DBUtils.BackupDatabase(cat.Path, backup, done));
        Assert.Equal(1, Catalogue.Scalar(backup, "SELECT count(*) FROM sound"));

        // The callback receives the table listing as text, which must include imports_sound.
        var tables = await Completion<string>(done => DBUtils.ShowTableInfo(cat.Path, done));
        Assert.Contains("imports_sound", tables);
    }
}

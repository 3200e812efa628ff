/*
 * Checks how DBUtils rewrites a pack database for a server and how DBProvider merges a pack into a
 * Catalogue and removes it again. MakePack writes a fresh pack with one WAV row per folder and
 * file pair. Tests then run EncryptDatabaseWithServer or EncryptDatabaseWithServerForBBC with the
 * key bh-000 and decrypt the stored paths to compare them with the server URL plus the pack's
 * server folder. One test follows a pack through AddCPDBToCurrentDB, the catalogue queries and
 * RemoveCPDBFromCurrentDB. The last test shows that a pack file that does not exist is not
 * recorded.
 */
using elvezo.Database;
using elvezo.Helper;

namespace Database.Tests;

public class CloudPackTests
{
    private const string Server = "EU Central";

    /// <summary>
    /// Folder and file names are spliced straight into the SQL text, so they must not contain
    /// single quotes.
    /// </summary>
    private static void MakePack(string packPath, params (string folder, string file)[] sounds)
    {
        Assert.True(DBUtils.CreateDatabase(packPath));
        foreach (var (folder, file) in sounds)
        {
            Catalogue.Execute(packPath, $"INSERT INTO sound(path, filename, description, length, bit_depth, channels, date_added, sample_rate, folder, type) " +
                                        $"VALUES('{folder}/{file}', '{file}', 'pack {file}', 1, 24, 2, '2024-01-01', 48000, '{folder}', 'WAV')");
        }
    }

    [Fact]
    public async Task PackPathsAreEncryptedForTheServerAndThePackIsMergedAndRemoved()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(Catalogue.NewSound("/lib", "own.wav", "own sound"));
        var pack = cat.File("ABC-123.db");
        MakePack(pack, ("/packs/ABC-123/Rain", "drops.wav"), ("/packs/ABC-123/Wind", "gust.wav"));

        // The SKU ABC-123 gives the server folder /ABC/ABC-123: the prefix before the dash, then
        // the SKU. The last argument is false here, unlike the free-pack case, which passes true
        // and ends up under /_000/.
        Assert.True(await DBUtils.EncryptDatabaseWithServer(pack, Server, "bh-000", "ABC-123", false));
        var storedPath = Catalogue.Text(pack, "SELECT path FROM sound WHERE filename='drops.flac'");
        Assert.True(Encryption.IsEncrypt(storedPath));
        // Worked example: of the folder /packs/ABC-123/Rain only the part after the SKU, Rain, is
        // kept, so drops.wav becomes the server URL plus /ABC/ABC-123/Rain/drops.flac.
        Assert.Equal(Utils.GetServerUrl(Server) + "/ABC/ABC-123/Rain/drops.flac", Encryption.Decrypt(storedPath, "bh-000"));
        // Both WAV rows now have type FLAC.
        Assert.Equal(2, Catalogue.Scalar(pack, "SELECT count(*) FROM sound WHERE type='FLAC'"));

        // Returns the new pack's id, which is nonzero on success; the trailing arguments are pack
        // details passed as text.
        var packId = await cat.Db.AddCPDBToCurrentDB(pack, Server, "Rain Pack", "ABC-123", cat.Folder, "Maker", "2024-02-02", "Rain and wind", "", "7");
        Assert.NotEqual(0, packId);
        Assert.Equal("ABC-123", Assert.Single(await cat.Db.OnGetCloudPackAllAsync()).SKU);
        // Merged rows carry is_cloudpack 1, which tells them apart from the catalogue's own sound.
        var packSounds = (await cat.Db.OnGetAllRecords()).Where(s => s.is_cloudpack == 1).ToList();
        Assert.Equal(2, packSounds.Count);
        Assert.Equal("ABC-123", await cat.Db.OnGetSKUFromId(packSounds[0].id.Value));
        // The total is 3: the one own sound plus the two pack sounds.
        Assert.Equal(3, await cat.Db.OnGetTotalCount());
        // The pack database was detached again.
        using (var cmd = cat.Db.GetSqliteConnection().CreateCommand())
        {
            cmd.CommandText = "SELECT count(*) FROM pragma_database_list WHERE name='CPDB'";
            Assert.Equal(0L, (long)cmd.ExecuteScalar());
        }
        // Encrypted pack rows have no local file to look for.
        Assert.Equal(new List<long> { 1 }, await cat.Db.GetMissingFileIds(s => Path.Combine(s.folder, s.filename), null));

        // Removing by id drops the pack record, its sound rows and its cloudpacks_sound links,
        // leaving only the own sound.
        Assert.True(await cat.Db.RemoveCPDBFromCurrentDB(packId));
        Assert.Empty(await cat.Db.OnGetCloudPackAllAsync());
        Assert.Equal(1, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sound"));
        Assert.Equal(0, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM cloudpacks_sound"));
    }

    [Fact]
    public async Task AnAiffInAPackKeepsItsNameWhileAWavBecomesFlac()
    {
        using var cat = new Catalogue();
        var pack = cat.File("ABC-123.db");
        MakePack(pack, ("/packs/ABC-123/Rain", "drops.wav"), ("/packs/ABC-123/Wind", "gust.aif"));

        // Only the WAV is renamed and retyped; the .aif row keeps its filename and a non-FLAC
        // type, yet its path still moves to the server folder.
        Assert.True(await DBUtils.EncryptDatabaseWithServer(pack, Server, "bh-000", "ABC-123", false));
        Assert.Equal(Utils.GetServerUrl(Server) + "/ABC/ABC-123/Wind/gust.aif",
            Encryption.Decrypt(Catalogue.Text(pack, "SELECT path FROM sound WHERE filename='gust.aif'"), "bh-000"));
        Assert.Equal("FLAC", Catalogue.Text(pack, "SELECT type FROM sound WHERE filename='drops.flac'"));
        Assert.Equal(0, Catalogue.Scalar(pack, "SELECT count(*) FROM sound WHERE filename='gust.aif' AND type='FLAC'"));
    }

    [Fact]
    public async Task BbcPackPathsPointAtTheBbcServer()
    {
        using var cat = new Catalogue();
        var pack = cat.File("BBC-000.db");
        MakePack(pack, ("/packs/BBC/SFX/Birds", "robin.wav"));

        // No SKU is passed here. The path becomes GetServerUrlForBBC plus the folder below the
        // /packs/BBC root, so /packs/BBC/SFX/Birds turns into /SFX/Birds.
        Assert.True(await DBUtils.EncryptDatabaseWithServerForBBC(pack, Server, "bh-000"));

        Assert.Equal(Utils.GetServerUrlForBBC(Server) + "/SFX/Birds/robin.flac",
            Encryption.Decrypt(Catalogue.Text(pack, "SELECT path FROM sound"), "bh-000"));
        // The stored filename changes from robin.wav to robin.flac as well.
        Assert.Equal("robin.flac", Catalogue.Text(pack, "SELECT filename FROM sound"));
    }

    [Fact]
    public async Task AFreePackAddedForAnotherServerPointsAtThatServer()
    {
        using var cat = new Catalogue();
        var pack = cat.File("ABC-000.db");
        MakePack(pack, ("/packs/ABC-000/Rain", "drops.wav"), ("/packs/Extras", "hiss.wav"));
        // Downloaded for one server (as the free-pack download does), then added while another is chosen.
        Assert.True(await DBUtils.EncryptDatabaseWithServer(pack, Server, "bh-000", "ABC-000", true));

        Assert.NotEqual(0, await cat.Db.AddCPDBToCurrentDB(pack, "US East", "Free Rain", "ABC-000", cat.Folder, "Maker", "2024-02-02", "Free rain", "", "7"));

        // Free packs use the _000 server folder instead of the SKU prefix, giving US East's URL
        // plus /_000/ABC-000/Rain/drops.flac, even though the paths were first encrypted for EU
        // Central.
        Assert.Equal(Utils.GetServerUrl("US East") + "/_000/ABC-000/Rain/drops.flac",
            Encryption.Decrypt(Catalogue.Text(pack, "SELECT path FROM sound WHERE filename='drops.flac'"), "bh-000"));
        // folder is rewritten the same way, without the file name.
        Assert.Equal(Utils.GetServerUrl("US East") + "/_000/ABC-000/Rain",
            Encryption.Decrypt(Catalogue.Text(pack, "SELECT folder FROM sound WHERE filename='drops.flac'"), "bh-000"));
        // A path outside the pack's folder has no server place and keeps its own.
        Assert.Equal("/packs/Extras/hiss.flac", Encryption.Decrypt(Catalogue.Text(pack, "SELECT path FROM sound WHERE filename='hiss.flac'"), "bh-000"));
        Assert.Equal("/packs/Extras", Encryption.Decrypt(Catalogue.Text(pack, "SELECT folder FROM sound WHERE filename='hiss.flac'"), "bh-000"));
    }

    [Fact]
    public async Task APackWhoseDownloadIsMissingIsNotRecorded()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(Catalogue.NewSound("/lib", "own.wav", "own sound"));

        // The pack file was never created, so the call returns 0 and no pack row is written.
        Assert.Equal(0, await cat.Db.AddCPDBToCurrentDB(cat.File("ABC-123.db"), Server, "Rain Pack", "ABC-123", cat.Folder, "Maker", "2024-02-02", "Rain and wind", "", "7"));
        Assert.Empty(await cat.Db.OnGetCloudPackAllAsync());
    }
}

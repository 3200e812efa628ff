/*
 * Exercises the CPManager client against the shared CloudServer fixture, covering catalogue
 * parsing and caching, paid and free pack downloads, and image, icon and EULA downloads. Each test
 * passes the fixture's Server name to CPManager, then checks the files written under the Utils app
 * folders. Tests that change served files restore them in finally blocks. The caching test also
 * re-fetches with force, so the cache left for later tests in the collection matches the original
 * catalogue. ReadSound opens a downloaded pack database and returns the columns of the first sound
 * row the query yields.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using elvezo.CPM;
using elvezo.Helper;
using Microsoft.Data.Sqlite;

namespace CPM.Tests;

/// <summary>
/// Every class marked with this collection shares one CloudServerFixture instance, and xunit runs
/// tests of one collection one after another. That matters here because several tests rewrite or
/// move served files.
/// </summary>
[Collection("CloudServer")]
public class CloudPackTests
{
    private readonly CloudServerFixture _f;

    public CloudPackTests(CloudServerFixture fixture)
    {
        _f = fixture;
    }

    [Fact]
    public void PaidAndFreeCataloguesLoadIntoTheirModels()
    {
        // The second argument true forces a fresh fetch; the caching test shows that false serves
        // the last saved copy instead.
        var paid = CPManager.GetCloudPackData(CloudServerFixture.Server, true);

        // The row without a price and the row with too few columns are dropped; the variant
        // differing only in its last character becomes a child of the first.
        var pack = Assert.Single(paid);
        Assert.Equal("AB-1001A", pack.SKU);
        Assert.Equal("Acme", pack.company);
        // The row also carries a sale price of 29.00 and a sale window, yet price still reports
        // the list price; the sale shows only through isSale.
        Assert.Equal("49.00", pack.price);
        Assert.True(pack.isSale);
        Assert.Equal("AB-1001B", Assert.Single(pack.children).SKU);

        // Assert.Single also proves that the free catalogue's header line is not read as a pack.
        var free = Assert.Single(CPManager.GetFreeCloudPackData(CloudServerFixture.Server, true));
        Assert.Equal("XY-000", free.sku);
        Assert.Equal("Xyz Audio", free.vendor);
        Assert.Equal("01/10/2024", free.date_added);
        Assert.Equal("info@xyz.example", free.email);
    }

    [Fact]
    public void PaidCatalogueIsReadFromItsCacheUntilForced()
    {
        // ServedPath maps a server path to the file on disk, so the test can snapshot the
        // catalogue text and restore it later.
        string served = _f.ServedPath("cloudpacks/_Common/CloudPackList.tsv");
        string original = File.ReadAllText(served);
        try
        {
            // The forced fetch comes first, so the cache holds the original catalogue before the
            // served file changes.
            CPManager.GetCloudPackData(CloudServerFixture.Server, true);
            _f.Write("cloudpacks/_Common/CloudPackList.tsv", CloudServerFixture.PaidCatalogue("GH-4000\tAcme\tNew\tNew pack\t9.00\t01/15/2024\t\t\t"));

            // Unforced: the cached copy still yields AB-1001A even though the server now offers
            // only GH-4000.
            Assert.Equal("AB-1001A", Assert.Single(CPManager.GetCloudPackData(CloudServerFixture.Server, false)).SKU);
            // Forced: the new catalogue is fetched and replaces the cached one.
            Assert.Equal("GH-4000", Assert.Single(CPManager.GetCloudPackData(CloudServerFixture.Server, true)).SKU);
        }
        finally
        {
            // Restores the file and refetches with force; otherwise the cache would keep GH-4000
            // for any test that reads it afterwards.
            File.WriteAllText(served, original);
            CPManager.GetCloudPackData(CloudServerFixture.Server, true);
        }
    }

    [Fact]
    public async Task PaidPackLandsInTheUsersFoldersWithItsPathsOnTheServer()
    {
        string user = CloudServerFixture.UserId;
        string called = null;
        // DownloadDB returns the local database path and also hands it to the callback, which is
        // captured so the two can be compared.
        string db = CPManager.DownloadDB(CloudServerFixture.Server, user, CloudServerFixture.PaidSku, p => called = p);

        Assert.Equal(db, called);
        Assert.Equal(Utils.GetAppCPMUserDBPath(user), Path.GetDirectoryName(db));
        // The served pack recorded door_slam.wav with type WAV; after the download the row holds
        // the .flac name and the FLAC type.
        var (path, folder, filename, type) = ReadSound(db);
        Assert.True(Encryption.IsEncrypt(path));
        Assert.Equal("door_slam.flac", filename);
        Assert.Equal("FLAC", type);
        // The rewritten path is the sound's address on the server, encrypted with the user id.
        string url = Encryption.Decrypt(path, user);
        Assert.StartsWith(_f.Host.BaseUrl + "/", url);
        Assert.EndsWith("/door_slam.flac", url);
        Assert.StartsWith(_f.Host.BaseUrl + "/", Encryption.Decrypt(folder, user));
        using (var http = new HttpClient())
        {
            // Fetching the decrypted URL must return exactly the bytes of the served flac file, so
            // the rewritten path names a real file on the host.
            Assert.Equal(File.ReadAllBytes(_f.ServedPath("cloudpacks/AB/AB-1001A/Doors/door_slam.flac")), await http.GetByteArrayAsync(url));
        }

        string image = CPManager.DownloadPurchasedCPImage(CloudServerFixture.Server, CloudServerFixture.PaidSku);
        Assert.Equal(Path.Combine(Utils.GetAppCPMImagesPath(), "AB-1001A.png"), image);
        Assert.True(File.Exists(image));

        // The only icon served is the AB.png entry inside _Icons.zip, so its presence in the icons
        // folder shows the archive was unpacked there.
        CPManager.DownloadImages(CloudServerFixture.Server);
        Assert.True(File.Exists(Path.Combine(Utils.GetAppCPMIconsPath(), "AB.png")));

        // The EULA is looked up by the SKU's prefix AB rather than the full SKU, and it is saved
        // per user as an .rtf file.
        string eula = CPManager.DownloadEULA("AB", CloudServerFixture.Server, user);
        Assert.Equal(Path.Combine(Utils.GetAppCPMUserEULAPath(user), "AB.rtf"), eula);
        Assert.Equal(@"{\rtf1 Acme licence}", File.ReadAllText(eula));
    }

    [Fact]
    public void PackTheServerLacksGivesNoPathAndNoFile()
    {
        string called = null;
        // For an unknown SKU, both the return value and the callback argument are an empty string,
        // not null.
        Assert.Equal("", CPManager.DownloadDB(CloudServerFixture.Server, CloudServerFixture.UserId, "ZZ-9999", p => called = p));
        Assert.Equal("", called);
        // No file is left under the name the download would have used: the SKU encrypted with the
        // user id, plus .db.
        Assert.False(File.Exists(Path.Combine(Utils.GetAppCPMUserDBPath(CloudServerFixture.UserId),
            Encryption.Encrypt("ZZ-9999", CloudServerFixture.UserId) + ".db")));
    }

    [Fact]
    public void FreePackIsReusedUntilForcedAndPointsAtTheFreeFolder()
    {
        string user = CloudServerFixture.UserId;
        // The trailing true forces a download even if a local copy already exists.
        string db = CPManager.DownloadNewFreeDB(CloudServerFixture.Server, user, CloudServerFixture.FreeSku, "01/10/2024", true);
        Assert.Equal(Utils.GetAppCPMUserFreeDBPath(user), Path.GetDirectoryName(db));
        // Free packs are encrypted with the free-pack key, not the user's id, under the free folder.
        string url = Encryption.Decrypt(ReadSound(db).path, "bh-000");
        Assert.StartsWith(_f.Host.BaseUrl + "/", url);
        Assert.Contains("/_000/", url);
        Assert.EndsWith("/hit.flac", url);

        // With the served database moved away, any request for it fails, so a later success can
        // only come from the local copy.
        string served = _f.ServedPath("cloudpacks/_000/XY-000/XY-000.db");
        File.Move(served, served + ".away");
        try
        {
            // A copy newer than the catalogue's date is reused without asking the server...
            Assert.Equal(db, CPManager.DownloadNewFreeDB(CloudServerFixture.Server, user, CloudServerFixture.FreeSku, "01/10/2024"));
            // ...while a forced download drops it, and a failed one reports no path.
            string called = null;
            Assert.Equal("", CPManager.DownloadNewFreeDB(CloudServerFixture.Server, user, CloudServerFixture.FreeSku, "01/10/2024", true, p => called = p));
            // On a failed forced download the callback is still invoked, with a non-null value.
            Assert.NotNull(called);
            Assert.False(File.Exists(db));
        }
        finally
        {
            // Puts the database back so other tests in the collection can still download it.
            File.Move(served + ".away", served);
        }
    }

    /// <summary>
    /// Pooling is off so the file handle goes away when the connection is disposed, and later moves
    /// or deletes of the database are not blocked.
    /// </summary>
    private static (string path, string folder, string filename, string type) ReadSound(string db)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT path, folder, filename, type FROM sound";
        using var reader = cmd.ExecuteReader();
        // Fails the test if the sound table is empty.
        Assert.True(reader.Read());
        return (reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3));
    }
}

/*
 * Builds the folder tree a local CloudServer serves, starts the server, and redirects two
 * environment variables for the lifetime of the test collection. InitializeAsync saves and
 * replaces XDG_CONFIG_HOME before writing anything, writes the served files, and starts the host
 * on the Served folder. Only then does it point ELVEZO_CLOUD_SERVER_URL at the host's BaseUrl.
 * DisposeAsync stops the host, restores both variables and deletes the temp root. Tests use Write
 * and PaidCatalogue to swap served content during a run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using elvezo.Database;
using Microsoft.Data.Sqlite;

namespace CPM.Tests;

/// <summary>
/// Binds the CloudServer collection name to this fixture, so one server and one temp folder serve
/// every test class marked with that collection.
/// </summary>
[CollectionDefinition("CloudServer")]
public class CloudServerCollection : ICollectionFixture<CloudServerFixture>
{
}

/// <summary>
/// The stand-in server on a free loopback port, serving a temp folder with the two catalogues, one
/// paid and one free pack (databases made with 001's CreateDatabase), images, icons, a EULA and the
/// two store catalogues. ELVEZO_CLOUD_SERVER_URL points the clients at it; the app's folders go to
/// a temp config folder.
/// </summary>
public sealed class CloudServerFixture : IAsyncLifetime
{
    public const string Server = "US East";
    /// <summary>
    /// Used both as the key that encrypts paid pack paths and as the owner of the per-user folders.
    /// </summary>
    public const string UserId = "12";
    /// <summary>
    /// PaidSku matches the first paid catalogue row and the database under cloudpacks/AB/AB-1001A;
    /// FreeSku matches the free catalogue row and cloudpacks/_000/XY-000.
    /// </summary>
    public const string PaidSku = "AB-1001A";
    public const string FreeSku = "XY-000";

    /// <summary>
    /// Root holds both the served tree and the redirected config folder, so deleting Root removes
    /// everything the tests wrote.
    /// </summary>
    public string Root { get; private set; }
    public string Served { get; private set; }
    public CloudServer.CloudServer Host { get; private set; }
    /// <summary>
    /// These are the previous values, restored on dispose. A null here means the variable was
    /// unset, and SetEnvironmentVariable with null removes it again.
    /// </summary>
    private string _oldUrl;
    private string _oldConfig;

    public async Task InitializeAsync()
    {
        // CreateTempSubdirectory returns a new folder with a unique name under the cpm-tests
        // prefix.
        Root = Directory.CreateTempSubdirectory("cpm-tests").FullName;
        Served = Path.Combine(Root, "served");
        _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        WriteServedFiles();
        // BaseUrl exists only after the host has started, which is why the URL variable is set
        // after this call.
        Host = await CloudServer.CloudServer.StartAsync(Served);
        _oldUrl = Environment.GetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL");
        Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", Host.BaseUrl);
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        Environment.SetEnvironmentVariable("ELVEZO_CLOUD_SERVER_URL", _oldUrl);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        // Pooled SQLite connections can keep downloaded databases open; clearing the pools lets
        // Directory.Delete remove the tree.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }

    public string ServedPath(string relative) => Path.Combine(Served, relative);

    public void Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Creates any missing parent folders and overwrites an existing file, which lets tests replace
    /// served content mid-run.
    /// </summary>
    public void Write(string relative, byte[] data)
    {
        string path = ServedPath(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    /// <summary>A paid catalogue with the client's own line ending, as the server keeps it.</summary>
    public static string PaidCatalogue(params string[] rows) =>
        string.Join(Environment.NewLine, rows.Prepend(
            "SKU\tcompany\tlibrary_name\tshort_description\tprice\tdate_added\tsale\tsale_start_date\tsale_end_date")) + Environment.NewLine;

    private void WriteServedFiles()
    {
        // Row one has a sale price and a sale window. Row two differs from row one only in the
        // SKU's last character. Row three has an empty price, and row four has four columns
        // instead of nine. The tests expect only row one back, with row two as its child.
        Write("cloudpacks/_Common/CloudPackList.tsv", PaidCatalogue(
            "AB-1001A\tAcme\tDoors\tDoor sounds\t49.00\t01/15/2024\t29.00\t01/01/2000\t12/31/2099",
            "AB-1001B\tAcme\tDoors Alt\tDoor sounds, other mics\t49.00\t01/15/2024\t\t\t",
            "CD-2000\tAcme\tNot for sale\tNo price\t\t01/15/2024\t\t\t",
            "EF-3000\tAcme\tShort row"));
        // The trailing empty string makes the text end with a newline, like PaidCatalogue's
        // output.
        Write("cloudpacks/_000/_FreeCloudPacks.tsv", string.Join(Environment.NewLine,
            "sku\tvendor\tdescription\tis_visible\tdate_added\temail",
            "XY-000\tXyz Audio\tFree sampler\t1\t01/10/2024\tinfo@xyz.example", ""));

        // The pack database records a local-style folder and a .wav name; the download test
        // expects these rewritten to a server URL and a .flac name.
        WritePackDb("cloudpacks/AB/AB-1001A/AB-1001A.db", "/Volumes/Packs/AB-1001A/Doors", "door_slam.wav");
        // The served flac sits under Doors, the last segment of the recorded folder, which is
        // where the rewritten path must point.
        Write("cloudpacks/AB/AB-1001A/Doors/door_slam.flac", new byte[] { 0x66, 0x4C, 0x61, 0x43 });
        Write("cloudpacks/AB/AB-1001A/AB-1001A.png", new byte[] { 0x89, 0x50, 0x4E, 0x47, 1 });
        Write("cloudpacks/_000/_EULA/AB.rtf", @"{\rtf1 Acme licence}");
        // The icon archive is built in memory. leaveOpen keeps the MemoryStream usable after the
        // archive is disposed, and that disposal, at the end of the inner block, completes the zip
        // before ToArray reads it.
        using (var zip = new MemoryStream())
        {
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using var entry = archive.CreateEntry("_Icons/AB.png").Open();
                entry.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 2 });
            }
            Write("cloudpacks/_000/_Icons.zip", zip.ToArray());
        }
        WritePackDb("cloudpacks/_000/XY-000/XY-000.db", "/Volumes/Free/XY-000/Hits", "hit.wav");

        // All four filenames contain "door", three sounds in L1 and one in L2. A door search
        // therefore matches four sounds, and a page size of 2 leaves a continuation token.
        Write("stores/pse.json", @"{""libraries"": [
  {""library"": {""id"": ""L1"", ""name"": ""Doors"", ""vendor"": ""PSE"", ""totalSounds"": 3, ""childLibraries"": []}},
  {""library"": {""id"": ""L2"", ""name"": ""Weather"", ""vendor"": ""PSE"", ""totalSounds"": 1, ""childLibraries"": []}}],
 ""sounds"": [
  {""id"": ""s1"", ""libraryId"": ""L1"", ""library"": ""Doors"", ""filename"": ""door_open.wav"", ""category"": ""Doors"", ""flacUrl"": ""{base}/pse/s1.flac""},
  {""id"": ""s2"", ""libraryId"": ""L1"", ""library"": ""Doors"", ""filename"": ""door_close.wav"", ""category"": ""Doors"", ""flacUrl"": ""{base}/pse/s2.flac""},
  {""id"": ""s3"", ""libraryId"": ""L1"", ""library"": ""Doors"", ""filename"": ""door_creak.wav"", ""category"": ""Doors"", ""flacUrl"": ""{base}/pse/s3.flac""},
  {""id"": ""s4"", ""libraryId"": ""L2"", ""library"": ""Weather"", ""filename"": ""rain_door.wav"", ""category"": ""Rain"", ""flacUrl"": ""{base}/pse/s4.flac""}]}");
        // r2 has no sound files, and t1 belongs to S2, which is not a listed library. The SES
        // tests expect a rain search to return r1 only and library S1 to return r1 and r2.
        Write("stores/ses.json", @"{""libraries"": [
  {""library"": {""id"": ""S1"", ""name"": ""Weather"", ""publisherName"": ""SES"", ""totalSounds"": 2, ""childLibraries"": []}}],
 ""sounds"": [
  {""id"": ""r1"", ""libraryId"": ""S1"", ""filename"": ""rain_heavy.wav"", ""soundFiles"": [{""format"": ""flac"", ""url"": ""{base}/ses/r1.flac""}]},
  {""id"": ""r2"", ""libraryId"": ""S1"", ""filename"": ""wind.wav"", ""soundFiles"": []},
  {""id"": ""t1"", ""libraryId"": ""S2"", ""filename"": ""thunder.wav"", ""soundFiles"": []}]}");
    }

    /// <summary>
    /// Creates an empty catalogue with the app's schema, then inserts one WAV sound whose path is
    /// the folder plus "/" plus the filename.
    /// </summary>
    private void WritePackDb(string relative, string folder, string filename)
    {
        string path = ServedPath(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Asserting here makes a schema failure show up at setup rather than as a confusing
        // download failure.
        Assert.True(DBUtils.CreateDatabase(path));
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, folder, type) " +
                          "VALUES ($path, $filename, 'test', 1.0, 24, 2, '2024-01-01', 48000, $folder, 'WAV')";
        cmd.Parameters.AddWithValue("$path", folder + "/" + filename);
        cmd.Parameters.AddWithValue("$filename", filename);
        cmd.Parameters.AddWithValue("$folder", folder);
        cmd.ExecuteNonQuery();
    }
}

/*
 * Tests the helper library: logging, the app's folders, leftover database side files, the machine
 * address, encryption and hashing, and running a command. Tests that write under the home folder
 * use TempHome. It points HOME at a new temp folder and clears the XDG variables, and its Dispose
 * restores all three and deletes the folder. Those test classes share the "home" collection, which
 * runs without parallelism. Environment variables belong to the whole process, so two tests
 * changing HOME at once would see each other's folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using elvezo.Helper;

namespace Helper.Tests;

/// <summary>
/// Points the user's home at a temporary folder for the tests that touch the app's folders, and
/// removes it afterwards.
/// </summary>
public sealed class TempHome : IDisposable
{
    /// <summary>
    /// The old values are read when the object is built, before the constructor changes them, so
    /// Dispose can restore them, including null for a variable that was unset.
    /// </summary>
    private readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public string Home { get; } = Path.Combine(Path.GetTempPath(), "helper-tests-" + Guid.NewGuid().ToString("N"));

    public TempHome()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        // Clearing both XDG variables makes folders derived from them fall back under the temp
        // HOME, which the folder test checks with StartsWith.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        Directory.Delete(Home, true);
    }
}

[CollectionDefinition("home", DisableParallelization = true)]
public class HomeCollection { }

[Collection("home")]
public class LoggingTests
{
    [Fact]
    public void LogWrite_and_DeepLogWrite_write_dated_lines_to_the_log_file()
    {
        using var home = new TempHome();
        // DeepLogWrite is expected to write only while IsDebugLog is true, so the flag starts
        // false. The finally block puts it back to false even if the call throws, because the flag
        // is static and would otherwise carry into other tests.
        Utils.IsDebugLog = false;
        Utils.LogWrite(LogEventType.Information, "first line");
        Utils.DeepLogWrite("deep while off");
        Utils.IsDebugLog = true;
        try
        {
            "deep while on".DeepLogWrite();
        }
        finally
        {
            Utils.IsDebugLog = false;
        }

        string log = Utils.GetLogFilePath();
        Assert.StartsWith(home.Home, log);
        string[] lines = File.ReadAllLines(log);
        // Expected line format: a bracketed timestamp to milliseconds, the event type in brackets,
        // the message, then the calling source file name in parentheses.
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] \[Information\] first line \(HelperTests\.cs:", lines[0]);
        Assert.Contains(lines, l => l.Contains("deep while on"));
        Assert.DoesNotContain(lines, l => l.Contains("deep while off"));
    }
}

[Collection("home")]
public class FolderTests
{
    [Fact]
    public void App_folders_are_made_under_the_users_home()
    {
        using var home = new TempHome();
        string[] folders =
        {
            Utils.GetAppDataPath(), Utils.GetAppDatabasePath(), Utils.GetAppSharedDatabasePath(),
            Utils.GetAppRemoteDatabasePath(), Utils.GetLicenseFolder(), Utils.GetDocumentFolder(),
            Utils.GetAppCPMPath(), Utils.GetAppCPMUserDBPath("42"),
        };
        foreach (string folder in folders)
        {
            Assert.StartsWith(home.Home, folder);
            Assert.True(Directory.Exists(folder), folder);
        }
        // The distinct count equals the length only if no two getters, including the per-user path
        // for "42", return the same folder.
        Assert.Equal(folders.Length, folders.Distinct().Count());
    }

    [Fact]
    public void RemoveJunkDBFiles_removes_only_the_side_files_of_missing_databases()
    {
        using var home = new TempHome();
        string dir = Utils.GetAppDatabasePath();
        // The lib.db side files are kept because lib.db exists. The gone.db files go because
        // gone.db does not. notes.txt and other.db-backup are not touched by the default call.
        string[] keep = { "lib.db", "lib.db-wal", "lib.db-loc", "notes.txt", "other.db-backup" };
        string[] junk = { "gone.db-wal", "gone.db-shm", "gone.db-journal", "gone.db-rem", "gone.db-lock" };
        foreach (string f in keep.Concat(junk))
        {
            File.WriteAllText(Path.Combine(dir, f), "x");
        }

        Utils.RemoveJunkDBFiles(dir);

        Assert.Equal(keep.OrderBy(x => x), Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x));

        // With the pattern "lib.db*", the database itself and its side files are removed too.
        // Files that do not match the pattern stay.
        Utils.RemoveJunkDBFiles(dir, "lib.db*");
        Assert.Equal(new[] { "notes.txt", "other.db-backup" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x));
    }
}

public class MachineTests
{
    [Fact]
    public void GetMACAddress_is_this_machines_address_and_stable()
    {
        string mac = Utils.GetMACAddress();
        Assert.Matches("^[0-9A-F]{12}$", mac);
        Assert.Equal(mac, Utils.GetMACAddress());
        var all = Utils.GetMACAddresses();
        if (all.Count > 0)
        {
            // When GetMACAddresses returns any addresses, the single address is expected to be the
            // first of them.
            Assert.Equal(all[0], mac);
        }
    }
}

public class EncryptionTests
{
    [Fact]
    public void A_path_decrypts_with_its_key_and_not_with_another()
    {
        const string path = "/Volumes/SFX/Doors, Wood/door slam é.wav";
        string enc = Encryption.Encrypt(path, "user-1", true);

        Assert.True(Encryption.IsEncrypt(enc));
        Assert.False(Encryption.IsEncrypt(path));
        Assert.DoesNotContain("door", enc);
        Assert.Equal(path, Encryption.Decrypt(enc, "user-1"));
        Assert.NotEqual(path, Encryption.Decrypt(enc, "user-2"));
        // The same text and key give the same value, so a name can be computed again.
        Assert.Equal(enc, Encryption.Encrypt(path, "user-1", true));
        // A plain path passes through Decrypt unchanged.
        Assert.Equal(path, Encryption.Decrypt(path, "user-1"));
    }

    [Fact]
    public void Values_without_prefix_and_with_the_machine_key_round_trip()
    {
        string id = Encryption.Encrypt("ABC-001", "login");
        Assert.False(Encryption.IsEncrypt(id));
        Assert.Matches("^[A-Za-z0-9_-]+$", id);
        Assert.Equal("ABC-001", Encryption.DecryptWithoutPrefix(id, "login"));
        // A wrong key gives an empty string rather than an exception.
        Assert.Equal("", Encryption.DecryptWithoutPrefix(id, "other"));

        // The value is encrypted with this machine's address, and DecryptWithAvailableKey opens it
        // without being passed any key.
        string stored = Encryption.EncryptWithEncryptedString("<User/>", Utils.GetMACAddress());
        Assert.Equal("<User/>", Encryption.DecryptWithAvailableKey(stored));
    }

    [Fact]
    public void GetHashData_is_stable_and_tells_texts_apart()
    {
        Assert.Equal(Encryption.GetHashData("admin"), Encryption.GetHashData("admin"));
        Assert.NotEqual(Encryption.GetHashData("admin"), Encryption.GetHashData("Admin"));
        // 64 lowercase hex digits hold 256 bits. The previous assert shows the hash depends on
        // letter case.
        Assert.Matches("^[0-9a-f]{64}$", Encryption.GetHashData("admin"));
    }
}

public class ProcessCmdTests
{
    [Fact]
    public async Task ExecuteCommandAsync_runs_the_command_and_hands_on_its_output()
    {
        string handed = null;
        // The callback receives the same string the task returns. Trim allows for a trailing line
        // break in the output.
        string result = await ProcessCmd.ExecuteCommandAsync("echo \"hello world\"", s => handed = s);
        Assert.Equal("hello world", result.Trim());
        Assert.Equal(result, handed);
    }
}

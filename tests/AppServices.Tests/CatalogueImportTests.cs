using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using elvezo.Database;
using elvezo.FileImport;
using elvezo.Models;
using Un4seen.Bass;

namespace AppServices.Tests;

/// <summary>
/// Import as the rescan of an import item runs it without the window: the folder is walked with
/// ImportBackgroundWorker.SearchFiles, each file is read by ScanAudioFile and the records go into a
/// catalogue opened as App.ConfigureService opens it.
/// </summary>
public class CatalogueImportTests : IDisposable
{
    private readonly Catalogue _cat = new();
    private readonly DBProvider _db;

    public CatalogueImportTests()
    {
        _db = _cat.Db;
        // The app reads its options and starts the decoder before any import.
        elvezoOptions.Instance.ReadOptions();
        // The decoder is started as the import worker starts it (a second start is refused and harmless).
        Bass.BASS_Init(0, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);
    }

    public void Dispose() => _cat.Dispose();

    /// <summary>Writes a silent PCM WAV file of the given shape.</summary>
    internal static string WriteWav(string path, int channels, int rate, int bits, double seconds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        int blockAlign = channels * bits / 8;
        int dataBytes = (int)(rate * seconds) * blockAlign;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8.ToArray());
        w.Write(36 + dataBytes);
        w.Write("WAVEfmt "u8.ToArray());
        w.Write(16);
        w.Write((short)1);
        w.Write((short)channels);
        w.Write(rate);
        w.Write(rate * blockAlign);
        w.Write((short)blockAlign);
        w.Write((short)bits);
        w.Write("data"u8.ToArray());
        w.Write(dataBytes);
        w.Write(new byte[dataBytes]);
        return path;
    }

    private async Task<int> ImportFolder()
    {
        int added = 0;
        _db.BeginTransaction();
        foreach (var file in ImportBackgroundWorker.SearchFiles(Path.Combine(_cat.Folder, "Library")).OrderBy(f => f))
        {
            var errors = new StringCollection();
            var sound = ImportBackgroundWorker.ScanAudioFile(file, errors, false, new() { Path.Combine(_cat.Folder, "Library") });
            Assert.True(sound != null, file + ": " + string.Join("; ", errors.Cast<string>()));
            added += await _db.AddSound(sound);
        }
        _db.CommitTransaction();
        return added;
    }

    [Fact]
    public async Task A_folder_gives_one_record_per_audio_file_with_its_format()
    {
        WriteWav(Path.Combine(_cat.Folder, "Library", "Rain light.wav"), 1, 44100, 16, 0.5);
        WriteWav(Path.Combine(_cat.Folder, "Library", "Doors", "Door slam.wav"), 2, 48000, 24, 0.25);
        File.WriteAllText(Path.Combine(_cat.Folder, "Library", "notes.txt"), "not audio");
        File.WriteAllBytes(Path.Combine(_cat.Folder, "Library", "Doors", "cover.jpg"), new byte[] { 1, 2, 3 });

        Assert.Equal(2, await ImportFolder());

        var records = (await _db.OnGetAllRecords()).OrderBy(s => s.filename).ToList();
        Assert.Equal(new[] { "Door slam.wav", "Rain light.wav" }, records.Select(s => s.filename));
        var slam = records[0];
        Assert.Equal(("WAVE", 2L, 48000L, 24L), (slam.type, slam.channels, slam.sample_rate, slam.bit_depth));
        Assert.Equal(0.25, slam.length.Value, 3);
        Assert.Equal("Door slam", slam.description);
        var rain = records[1];
        Assert.Equal(("WAVE", 1L, 44100L, 16L), (rain.type, rain.channels, rain.sample_rate, rain.bit_depth));
        Assert.Equal(0.5, rain.length.Value, 3);
    }

    [Fact]
    public void A_damaged_file_scanned_with_drive_ids_gives_no_record()
    {
        string library = Path.Combine(_cat.Folder, "Library");
        Directory.CreateDirectory(library);
        string damaged = Path.Combine(library, "Wind.caf");
        File.WriteAllText(damaged, "not audio");

        Assert.Null(ImportBackgroundWorker.ScanAudioFile(damaged, new StringCollection(), true, new() { library }));
    }

    [Fact]
    public void A_blacklist_file_busy_at_its_first_read_keeps_the_files_it_lists()
    {
        string library = Path.Combine(_cat.Folder, "Library");
        Directory.CreateDirectory(library);
        string broken = Path.Combine(library, "Broken.wav");
        string other = Path.Combine(library, "Other.wav");
        File.WriteAllText(broken, "not audio");
        File.WriteAllText(other, "not audio");
        // The blacklist an earlier session left in the import folder lists the broken file.
        var stored = new BlackList(library);
        stored.AddFile(broken, File.GetLastWriteTime(broken), "Failed to parse file tags");
        string listFile = Path.Combine(library, "_blacklist.xml");
        using (var w = File.Create(listFile))
            new XmlSerializer(typeof(BlackList)).Serialize(w, stored);

        // Another program holds the list file while the first file of this session is scanned.
        using (new FileStream(listFile, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Null(ImportBackgroundWorker.ScanAudioFile(other, new StringCollection(), false, new() { library }));

        var errors = new StringCollection();
        Assert.Null(ImportBackgroundWorker.ScanAudioFile(broken, errors, false, new() { library }));
        Assert.Contains("File is blacklisted: " + broken, errors.Cast<string>());
    }
}

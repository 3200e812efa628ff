using System;
using System.IO;
using System.Linq;
using elvezo.Database.Domain.Entities;
using elvezo.Services;

namespace AppServices.Tests;

/// <summary>
/// Import: finding the files under an import folder and recognising split mono sets among them.
/// </summary>
public class ImportScanTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "elvezo-import-" + Guid.NewGuid().ToString("N"));

    public ImportScanTests()
    {
        Directory.CreateDirectory(_root);
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
    }

    private string Touch(params string[] parts)
    {
        string path = Path.Combine(new[] { _root }.Concat(parts).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, new byte[] { 0 });
        return path;
    }

    [Fact]
    public void Search_walks_subfolders_but_skips_cache_and_hidden_folders()
    {
        string top = Touch("b.wav");
        string nested = Touch("Doors", "Slam", "a.aif");
        Touch("_wfCache", "b.wf");
        Touch("Doors", "_BHCache", "c.wav");
        Touch(".hidden", "d.wav");

        using var finder = new FindFiles(true);
        string visited = null;
        finder.SearchProgress = (ref string folder, ref bool cancel) => visited = folder;

        Assert.True(finder.Search(_root, "*.*"));
        Assert.Equal(new[] { top, nested }.OrderBy(x => x), finder.Files.Cast<string>().OrderBy(x => x));
        Assert.NotNull(visited);

        // Without subfolders only the top folder is listed; a cancel from the progress handler stops the walk.
        using var flat = new FindFiles(false);
        Assert.True(flat.Search(_root, "*.wav"));
        Assert.Equal(new[] { top }, flat.Files.Cast<string>());

        using var cancelled = new FindFiles(true);
        cancelled.SearchProgress = (ref string folder, ref bool cancel) => cancel = true;
        Assert.False(cancelled.Search(_root, "*.*"));
        Assert.Empty(cancelled.Files);
    }

    [Fact]
    public void Numbered_mono_files_form_a_split_set()
    {
        string first = Touch("Take_1.wav");
        string second = Touch("Take_2.wav");
        var sound = new Sound { track_title = "TRK 1" };

        var (set, files) = DetectSplitFileService.IsSplitFile(sound, first, 1);

        Assert.Equal(1, set);
        Assert.Equal(Path.Combine(_root, "Take.wav"), files[0]);
        Assert.Equal(first, files[1]);
        Assert.Equal(second, files[2]);
        Assert.Null(files[3]);
        Assert.Equal(1, DetectSplitFileService.IsSplitFile(first, 1));
    }

    [Fact]
    public void Stereo_files_and_untitled_numbered_files_are_single_sounds()
    {
        string first = Touch("Take_1.wav");
        Touch("Take_2.wav");

        Assert.Equal(-1, DetectSplitFileService.IsSplitFile(new Sound { track_title = "TRK 1" }, first, 2).Item1);
        Assert.Equal(-1, DetectSplitFileService.IsSplitFile(first, 2));
        // A numbered name alone is not enough: the track title must mark it as a track ...
        Assert.Equal(-1, DetectSplitFileService.IsSplitFile(new Sound { track_title = "Door slam" }, first, 1).Item1);
        // ... unless the caller already knows the set (isSkip).
        Assert.Equal(1, DetectSplitFileService.IsSplitFile(new Sound { track_title = "Door slam" }, first, 1, true).Item1);
        // Channel-named files (set 0) are recognised by name.
        Assert.Equal(0, DetectSplitFileService.IsSplitFile(Touch("Rain.L.wav"), 1));
    }
}

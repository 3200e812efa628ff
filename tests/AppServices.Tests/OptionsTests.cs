/*
 * Tests that elvezoOptions writes its option groups to ".settings" files in Utils.GetAppDataPath()
 * and reads them back. They also check that a group file that can't be parsed is removed and only
 * that group goes back to its defaults. A further test checks that PrefsReaderWriter can add a key
 * to an appSettings element that holds nothing but a comment.
 */
using System.IO;
using elvezo.Helper;
using elvezo.Models;

namespace AppServices.Tests;

/// <summary>The option groups are read from and written to their settings files in the app's data folder.</summary>
public class OptionsTests
{
    [Fact]
    public void Saved_options_are_read_back_and_a_broken_file_falls_back_to_defaults()
    {
        // The try/finally runs the cleanup even when an assertion inside ReadWriteAndRead throws
        // partway through.
        try
        {
            ReadWriteAndRead();
        }
        finally
        {
            // Later tests read the options from the same folder: they start from the defaults again.
            foreach (var file in Directory.GetFiles(Utils.GetAppDataPath(), "*.settings"))
                File.Delete(file);
        }
    }

    [Fact]
    public void A_key_is_added_to_appSettings_that_holds_only_a_comment()
    {
        // A random name keeps this config file apart from any other test's file in the shared temp
        // folder.
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".config");
        File.WriteAllText(file, "<configuration><appSettings><!-- keys --></appSettings></configuration>");
        try
        {
            var prefs = new elvezo.Services.PrefsReaderWriter();
            prefs.loadFromConfig(file);
            // The value is only checked through a second reader loading the same file, so AddKey
            // has to persist it, not just hold it in memory.
            prefs.AddKey("Volume", "0.8");

            var reread = new elvezo.Services.PrefsReaderWriter();
            reread.loadFromConfig(file);
            Assert.Equal("0.8", reread.GetValue("Volume"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    private static void ReadWriteAndRead()
    {
        var options = new elvezoOptions();
        options.ReadOptions();
        Assert.NotNull(options.MetadataUCSOption);
        Assert.NotNull(options.GeneralOption);
        bool bext = options.MetadataUCSOption.IsBextImport;

        // Flipping the value that was read, rather than setting a fixed one, proves a change was
        // written whatever the start state was: read false, write true, read true back.
        options.MetadataUCSOption.IsBextImport = !bext;
        options.GeneralOption.Language = "de-DE";
        options.WriteOptions();
        Assert.True(File.Exists(Path.Combine(Utils.GetAppDataPath(), "MetadataUCS.settings")));

        var reread = new elvezoOptions();
        reread.ReadOptions();
        Assert.Equal(!bext, reread.MetadataUCSOption.IsBextImport);
        Assert.Equal("de-DE", reread.GeneralOption.Language);

        // An unreadable file is deleted and its group starts again from the defaults.
        File.WriteAllText(Path.Combine(Utils.GetAppDataPath(), "MetadataUCS.settings"), "<not xml");
        var fresh = new elvezoOptions();
        fresh.ReadOptions();
        // Expecting the first value read assumes the first ReadOptions found no MetadataUCS file,
        // so that value was the default.
        Assert.Equal(bext, fresh.MetadataUCSOption.IsBextImport);
        Assert.False(File.Exists(Path.Combine(Utils.GetAppDataPath(), "MetadataUCS.settings")));
        // The general group still reads "de-DE", so only the broken group was reset.
        Assert.Equal("de-DE", fresh.GeneralOption.Language);
    }
}

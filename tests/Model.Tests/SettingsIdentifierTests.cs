/*
 * Checks that SettingsIdentifier can mark a folder as a settings location and later recognise it,
 * and that it stores a last-modified time only for a marked folder. Each test instance works in
 * its own temporary folder.
 */
using System;
using System.IO;
using elvezo.Model;

namespace Model.Tests;

public class SettingsIdentifierTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("model-settings").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void RecognisesTheFolderItMarkedAndNotAForeignOne()
    {
        string mine = Directory.CreateDirectory(Path.Combine(_folder, "mine")).FullName;
        string foreign = Directory.CreateDirectory(Path.Combine(_folder, "foreign")).FullName;
        // This folder has a settings file but no identifier, so a settings file alone is expected
        // not to make a valid location.
        File.WriteAllText(Path.Combine(foreign, "Main.settings"), "<MainOption />");

        Assert.True(SettingsIdentifier.CreateIdentifierFile(mine));

        Assert.True(SettingsIdentifier.IsValidSettingsLocation(mine));
        Assert.True(SettingsIdentifier.ValidateSettingsIdentifier(mine));
        Assert.False(SettingsIdentifier.IsValidSettingsLocation(foreign));
        Assert.False(SettingsIdentifier.IsValidSettingsLocation(""));
        // A folder that does not exist is expected to make creation return false, not throw.
        Assert.False(SettingsIdentifier.CreateSettingsIdentifier(Path.Combine(_folder, "missing")));
    }

    [Fact]
    public void KeepsTheLastModifiedTimeOnlyOfAMarkedFolder()
    {
        // The start time is a lower bound. The stored time, converted to UTC, must fall between it
        // and the time of the assertion.
        DateTime before = DateTime.UtcNow;
        Assert.True(SettingsIdentifier.CreateSettingsIdentifier(_folder));
        Assert.True(SettingsIdentifier.UpdateLastModifiedTime(_folder));
        DateTime? written = SettingsIdentifier.GetLastModifiedTime(_folder);
        Assert.NotNull(written);
        Assert.InRange(written.Value.ToUniversalTime(), before, DateTime.UtcNow);

        string unmarked = Directory.CreateDirectory(Path.Combine(_folder, "unmarked")).FullName;
        // A subfolder of a marked folder does not count as marked, so update, validity and read
        // are all expected to fail for it.
        Assert.False(SettingsIdentifier.UpdateLastModifiedTime(unmarked));
        Assert.False(SettingsIdentifier.IsValidSettingsLocation(unmarked));
        Assert.Null(SettingsIdentifier.GetLastModifiedTime(unmarked));
    }
}

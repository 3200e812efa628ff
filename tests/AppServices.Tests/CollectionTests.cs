using System.IO;
using System.Linq;
using System.Reactive.Linq;
using elvezo.Helper;
using elvezo.Models.NodeTree;
using elvezo.Services;

namespace AppServices.Tests;

/// <summary>
/// Collections as the library tree keeps them: each root is a .col file in the collections folder,
/// written by the tree nodes through CollectionService and read back by GetCollectionData.
/// </summary>
public class CollectionTests
{
    private static RootCollection Stored(string title) =>
        CollectionService.Instance.GetCollectionData().ToEnumerable().Single(c => c.Title == title);

    [Fact]
    public void New_collection_rename_files_and_removal_follow_in_the_collection_file()
    {
        // A new collection: committing its name gives it a first folder and writes it.
        var root = new CollectionRoot { Title = "Ambience", IsNewCreated = true };
        root.BeginEdit();
        root.EndEdit();
        Assert.True(File.Exists(Path.Combine(Utils.GetCollectionsFolder(), "Ambience.col")));
        var stored = Stored("Ambience");
        Assert.Equal("Folder 01", Assert.Single(stored.Folders).Title);

        // Renaming the collection moves it to a file of the new name.
        root.BeginEdit();
        root.Title = "Weather";
        root.EndEdit();
        Assert.False(File.Exists(Path.Combine(Utils.GetCollectionsFolder(), "Ambience.col")));
        Assert.Single(Stored("Weather").Folders);

        // Renaming the folder (an invalid character is replaced) and adding a sound to it.
        var folder = (CollectionFolderItem)root.Children.Single();
        folder.Title = "Rain/Storm";
        folder.Children.Add(new CollectionFileItem
        {
            Title = "rain.wav", FullPath = "/lib/rain.wav", Length = 1.5, Channels = 2, Sample = 48000, Bit = 24,
            Desc = "Heavy rain", IsShowHide = true, Owner = folder,
        });
        folder.EndEdit();
        var saved = Assert.Single(Stored("Weather").Folders);
        Assert.Equal("Rain_Storm", saved.Title);
        var sound = Assert.Single(saved.Sounds);
        Assert.Equal(("rain.wav", "/lib/rain.wav", 48000, 24, "Heavy rain", false),
            (sound.Title, sound.FullPath, sound.Sample, sound.Bit, sound.Desc, sound.IsExported));

        // Removing the sound, then the collection.
        folder.Children.Clear();
        folder.Save();
        Assert.Empty(Assert.Single(Stored("Weather").Folders).Sounds);
        CollectionService.Instance.Remove(root.GetCollectionPath());
        Assert.DoesNotContain(CollectionService.Instance.GetCollectionData().ToEnumerable(), c => c.Title == "Weather");
    }

    [Fact]
    public void Old_collection_file_keeps_a_sound_on_a_drive_that_is_not_mounted()
    {
        // An old-format collection file, converted (and then deleted) when the collections are read.
        File.WriteAllText(Path.Combine(Utils.GetCollectionsFolder(), "Archive.col"),
            "<Libs><Archive><Impacts><sfile>/Volumes/Offline/impacts/crash.wav</sfile></Impacts></Archive></Libs>");
        var sound = Assert.Single(Assert.Single(Stored("Archive").Folders).Sounds);
        Assert.Equal(("crash.wav", "/Volumes/Offline/impacts/crash.wav"), (sound.Title, sound.FullPath));
    }

    [Fact]
    public void Old_collection_file_keeps_the_sounds_directly_under_a_library_in_a_folder_of_its_title()
    {
        // An old-format library with a folder and a sound of its own beside it.
        File.WriteAllText(Path.Combine(Utils.GetCollectionsFolder(), "Foley.col"),
            "<Libs><Foley><Steps><sfile>/Volumes/Offline/steps/gravel.wav</sfile></Steps>" +
            "<sfile>/Volumes/Offline/cloth.wav</sfile></Foley></Libs>");
        var folders = Stored("Foley").Folders;
        Assert.Equal(new[] { "Steps", "Foley" }, folders.Select(f => f.Title));
        var sound = Assert.Single(folders[1].Sounds);
        Assert.Equal(("cloth.wav", "/Volumes/Offline/cloth.wav"), (sound.Title, sound.FullPath));
    }
}

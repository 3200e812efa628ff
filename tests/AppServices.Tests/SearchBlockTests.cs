using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enum;

namespace AppServices.Tests;

/// <summary>
/// Search blocks as the results view hands them to the catalogue (ResultsViewModel.Search): a
/// metadata block becomes field + condition with its word passed through Utils.CheckSearchWord
/// ("has either" turns spaces into "||"), a dimmed group is excluded with "-" before its id, and
/// the search-bar text goes to the full-text query.
/// </summary>
public class SearchBlockTests
{
    private static KeyValuePair<string, SearchModel> MetadataBlock(string field, string word, string condition)
    {
        string w = Utils.CheckSearchWord(word);
        if (condition == "has either")
            w = Utils.CheckSearchWord(w.Replace(" ", "||"));
        return new KeyValuePair<string, SearchModel>(field, new SearchModel(w, condition));
    }

    private static Sound NewSound(string file, string description, string category) =>
        new Sound { folder = "/lib", filename = file, path = "/lib/" + file, description = description, category = category };

    [Fact]
    public async Task Field_blocks_and_a_dimmed_group_give_the_matching_rows()
    {
        using var cat = new Catalogue();
        cat.Db.BeginTransaction();
        foreach (var s in new[]
        {
            NewSound("slam.wav", "Wooden door slam", "DOORS"),
            NewSound("creak.wav", "Metal door creak", "DOORS"),
            NewSound("dog.wav", "Dog barking loud", "ANIMALS"),
            NewSound("cat.wav", "Cat purring", "ANIMALS"),
            NewSound("rain.wav", "Heavy rain", "WEATHER"),
        })
            await cat.Db.AddSound(s);
        cat.Db.CommitTransaction();

        List<string> Search(string text, params KeyValuePair<string, SearchModel>[] blocks)
        {
            var query = text.Length == 0 ? Array.Empty<KeyValuePair<string, string>>()
                : new[] { KeyValuePair.Create("description", text), KeyValuePair.Create("filename", text) };
            var (data, count) = cat.Db.OnGetFTSSoundAsyncEx2(query, blocks, 100, true);
            var files = data.AsEnumerable().Select(s => s.filename).OrderBy(f => f).ToList();
            Assert.Equal(files.Count, count);
            return files;
        }

        Assert.Equal(new[] { "cat.wav", "slam.wav" }, Search("", MetadataBlock("description", "slam purring", "has either")));
        Assert.Equal(new[] { "creak.wav" }, Search("", MetadataBlock("description", "Metal", "starts with")));
        Assert.Equal(new[] { "dog.wav" }, Search("", MetadataBlock("description", "barking", "contains")));
        // A category block (field only) narrows the search-bar text to that category.
        var doors = new KeyValuePair<string, SearchModel>("category", new SearchModel("DOORS", PeekItemType.Category));
        Assert.Equal(new[] { "creak.wav", "slam.wav" }, Search("door", doors));
        Assert.Empty(Search("barking", doors));

        // A dimmed group leaves its sounds out of every search.
        await cat.Db.OnAddGroup(new Group { GroupName = "Pets", Color = 1, isDimmed = 1 });
        var pets = Assert.Single(await cat.Db.OnGetGroupAllAsync());
        var ids = (await cat.Db.OnGetAllRecords()).Where(s => s.category == "ANIMALS").Select(s => s.id).ToArray();
        Assert.Equal(2, ids.Length);
        Assert.True(await cat.Db.AddFilesToGroup(pets.idGroup, ids));
        var dimmed = new KeyValuePair<string, SearchModel>("group", new SearchModel($"-{pets.idGroup}", PeekItemType.Group));
        Assert.Equal(new[] { "creak.wav", "rain.wav", "slam.wav" }, Search("", dimmed));
        Assert.Equal(new[] { "creak.wav", "slam.wav" }, Search("", MetadataBlock("description", "door cat", "has either"), dimmed));
        // A highlighted group keeps only its sounds.
        var highlighted = new KeyValuePair<string, SearchModel>("group", new SearchModel($"{pets.idGroup}", PeekItemType.Group));
        Assert.Equal(new[] { "cat.wav", "dog.wav" }, Search("", highlighted));
    }
}

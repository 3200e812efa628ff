/*
 * Takes one collection through its whole life: create, rename, link sounds, query membership from
 * the group side and from the sound side, unlink, and delete. The name is read back after Reload,
 * and the test expects it to still be the renamed value.
 */
using elvezo.Database.Domain.Entities;

namespace Database.Tests;

public class GroupTests
{
    [Fact]
    public async Task AddRenameFillAndRemoveACollection()
    {
        using var cat = new Catalogue();
        await cat.AddSounds(
            Catalogue.NewSound("/lib", "a.wav", "alpha"),
            Catalogue.NewSound("/lib", "b.wav", "beta"),
            Catalogue.NewSound("/lib", "c.wav", "gamma"));
        // Sound ids are nullable here, hence the .Value where a plain long is needed.
        var ids = (await cat.Db.OnGetAllRecords()).Select(s => s.id).ToArray();

        await cat.Db.OnAddGroup(new Group { GroupName = "Favourites", Color = 1, isDimmed = 0 });
        var group = Assert.Single(await cat.Db.OnGetGroupAllAsync());
        group.GroupName = "Best";
        await cat.Db.OnUpdateGroup(group);
        cat.Db.Reload();
        Assert.Equal("Best", Assert.Single(await cat.Db.OnGetGroupAllAsync()).GroupName);

        // Sounds 1 and 3 join the group. Membership is then checked in both directions: the group
        // holds two sounds, and sound 1 belongs to exactly one group.
        Assert.True(await cat.Db.AddFilesToGroup(group.idGroup, new[] { ids[0], ids[2] }));
        Assert.True(await cat.Db.ContainsFileToGroup(group.idGroup, ids[2]));
        Assert.False(await cat.Db.ContainsFileToGroup(group.idGroup, ids[1]));
        Assert.Equal(2, (await cat.Db.ReadGroupSound(group.idGroup)).Count);
        Assert.Single(await cat.Db.GetGroupsForSound(ids[0].Value));

        Assert.True(await cat.Db.RemoveFileToGroup(group.idGroup, ids[0]));
        Assert.False(await cat.Db.ContainsFileToGroup(group.idGroup, ids[0]));
        // Removing a sound that was never in the group returns false instead of throwing.
        Assert.False(await cat.Db.RemoveFileToGroup(group.idGroup, ids[1]));

        // Deleting the group also drops its groups_sound links, but all three sound rows stay in
        // place.
        await cat.Db.OnRemoveGroup(group);
        Assert.Empty(await cat.Db.OnGetGroupAllAsync());
        Assert.Equal(0, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM groups_sound"));
        Assert.Equal(3, Catalogue.Scalar(cat.Path, "SELECT count(*) FROM sound"));
    }
}

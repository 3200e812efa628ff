/*
 * Tests LicenseServerDb directly, with no server process. Each test gets a new LLS.db in its own
 * temp folder; the constructor initialises it and adds the default admin, and Dispose removes it.
 * The tests cover users with hashed passwords, teams and membership, sessions, and shared
 * databases with their ports and team access.
 */
using System;
using System.IO;
using System.Linq;
using elvezo.Helper;
using elvezo.LLS.Data;
using elvezo.LLS.Entities;
using elvezo.LLS.Security;

namespace LLS.Tests;

// Behind the Teams add-on gate: the database code the user, team, session and shared-database
// handlers run, on a temp LLS.db.
public class TeamsDatabaseTests : IDisposable
{
    private readonly string _dir;
    private readonly LicenseServerDb _db;

    public TeamsDatabaseTests()
    {
        _dir = Directory.CreateTempSubdirectory("lls-db").FullName;
        // The helpers' log goes to the temp folder, not the user's Documents.
        Utils.GetExternalSettingsPath = () => _dir;
        Utils.IsUsingExternalSettings = () => true;
        _db = new LicenseServerDb(Path.Combine(_dir, "LLS.db"));
        _db.Initialize();
        // Every test starts with exactly one user, the default admin. The first test relies on
        // this when it expects two names and then one.
        _db.CreateDefaultAdminIfNeeded();
    }

    public void Dispose()
    {
        _db.Dispose();
        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // folder is deleted. An IOException from the delete is ignored, so a locked file does not
        // fail the test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void DefaultAdminAndNewUsersAreStoredWithHashedPasswords()
    {
        var admin = _db.GetUserByUsername("admin");
        // The default admin has permission level 3. Its stored hash is checked with
        // VerifyPassword, not compared as text.
        Assert.Equal(3, admin.PermissionLevel);
        Assert.NotEqual("admin", admin.PasswordHash);
        Assert.True(PasswordHelper.VerifyPassword("admin", admin.PasswordHash));
        Assert.False(PasswordHelper.VerifyPassword("wrong", admin.PasswordHash));

        long id = _db.CreateUser(new User { Username = "ann", PasswordHash = PasswordHelper.HashPassword("pw1"), Email = "ann@example.org", PermissionLevel = 1 });
        var ann = _db.GetUserById(id);
        ann.Username = "anna";
        ann.PermissionLevel = 2;
        _db.UpdateUser(ann);
        _db.UpdateUserPassword(id, PasswordHelper.HashPassword("pw2"));
        // Looking up "ANNA" finds the user renamed to "anna", so username lookup ignores case.
        var edited = _db.GetUserByUsername("ANNA");
        Assert.Equal(2, edited.PermissionLevel);
        Assert.True(PasswordHelper.VerifyPassword("pw2", edited.PasswordHash));
        Assert.Equal(new[] { "admin", "anna" }, _db.GetAllUsers().Select(u => u.Username).OrderBy(x => x));

        _db.DeleteUser(id);
        // After DeleteUser, GetUserById returns null rather than throwing.
        Assert.Null(_db.GetUserById(id));
        Assert.Single(_db.GetAllUsers());
    }

    [Fact]
    public void TeamsAndSessionsAreAddedEditedRemovedAndListed()
    {
        long userId = _db.CreateUser(new User { Username = "bob", PasswordHash = PasswordHelper.HashPassword("pw") });
        long teamId = _db.CreateTeam(new Team { TeamName = "Foley" });
        var team = _db.GetTeamById(teamId);
        team.TeamName = "Foley Crew";
        _db.UpdateTeam(team);
        _db.AddUserToTeam(userId, teamId);
        Assert.Equal("Foley Crew", _db.GetAllTeams().Single().TeamName);
        Assert.Equal("bob", _db.GetTeamMembers(teamId).Single().Username);
        Assert.Equal("Foley Crew", _db.GetUserTeams(userId).Single().TeamName);

        var session = new UserSession { UserId = userId, ClientId = "client-1", IPAddress = "127.0.0.1" };
        _db.CreateSession(session);
        // The token is read from the session object after CreateSession, so CreateSession is
        // expected to fill in SessionToken. A new session starts active.
        var stored = _db.GetSessionByToken(session.SessionToken);
        Assert.Equal("client-1", stored.ClientId);
        Assert.True(stored.IsActive);
        _db.InvalidateSession(session.SessionToken);
        // After invalidation, either an inactive session or no session at all passes, because null
        // becomes false.
        Assert.False(_db.GetSessionByToken(session.SessionToken)?.IsActive ?? false);

        _db.RemoveUserFromTeam(userId, teamId);
        Assert.Empty(_db.GetTeamMembers(teamId));
        _db.DeleteTeam(teamId);
        Assert.Empty(_db.GetAllTeams());
    }

    [Fact]
    public void SharedDatabasesRegisterListAndFollowTheirTeams()
    {
        long userId = _db.CreateUser(new User { Username = "cy", PasswordHash = PasswordHelper.HashPassword("pw") });
        long teamId = _db.CreateTeam(new Team { TeamName = "Mix" });
        _db.AddUserToTeam(userId, teamId);
        // The port is chosen before registering. Once a database holds it, IsPortInUse is true and
        // the next call gives a different port.
        int port = _db.GetNextAvailablePort();
        var uuid = Guid.NewGuid().ToString();
        long dbId = _db.CreateSharedDatabase(new SharedDatabase { DatabaseUUID = uuid, DatabaseName = "Library", HostIP = "127.0.0.1", Port = port, CreatedByUserId = userId });

        Assert.Equal("Library", _db.GetAllSharedDatabases().Single().DatabaseName);
        Assert.True(_db.IsPortInUse(port));
        Assert.NotEqual(port, _db.GetNextAvailablePort());
        // Before any team is assigned, even the creating user has no access.
        Assert.False(_db.UserHasAccessToDatabaseByUUID(userId, uuid));

        // Access comes through the team: cy is a member of Mix, and Mix is now assigned to the
        // database.
        _db.AssignTeamToDatabase(teamId, dbId, userId);
        Assert.Equal(uuid, _db.GetDatabasesForUser(userId).Single().DatabaseUUID);
        Assert.Equal("Mix", _db.GetTeamsForDatabase(dbId).Single().TeamName);

        _db.UpdateSharedDatabaseIP(uuid, "127.0.0.2");
        Assert.Equal("127.0.0.2", _db.GetSharedDatabaseByUUID(uuid).HostIP);
        _db.DeactivateSharedDatabase(uuid);
        // A deactivated database no longer appears in GetAllSharedDatabases.
        Assert.Empty(_db.GetAllSharedDatabases());
    }
}

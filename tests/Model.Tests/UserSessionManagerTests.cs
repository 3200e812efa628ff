/*
 * Drives the single process-wide UserSessionManager through logins at several permission levels
 * and checks which operations each level may perform. The constructor points XDG_CONFIG_HOME at a
 * temporary folder and turns on permissions for a shared database. Dispose logs out, turns both
 * switches off and restores the variable, so every test starts from the same state despite the
 * shared instance. Each answer depends on three inputs together: the permissions switch, whether
 * the database is shared, and the logged-in level.
 */
using System;
using System.IO;
using elvezo.Model.Enums;
using elvezo.Model.Services;

namespace Model.Tests;

/// <summary>
/// UserSessionManager is one instance per process, so these tests run one after another in this
/// class. Its stored-credentials file goes to a temporary config folder.
/// </summary>
public class UserSessionManagerTests : IDisposable
{
    private readonly string _configHome = Directory.CreateTempSubdirectory("model-config").FullName;
    /// <summary>
    /// The previous value may be null. Passing null back in Dispose removes the variable again.
    /// </summary>
    private readonly string _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly UserSessionManager _session = UserSessionManager.Instance;

    public UserSessionManagerTests()
    {
        // This must be set before any credentials are stored, so the credentials file lands in the
        // temporary folder that the last test inspects.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        _session.SetPermissionsEnabled(true);
        _session.IsCurrentDatabaseShared = true;
    }

    public void Dispose()
    {
        // The next test receives this same instance, so a leftover login or switch would change
        // its answers.
        _session.Logout();
        _session.SetPermissionsEnabled(false);
        _session.IsCurrentDatabaseShared = false;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        Directory.Delete(_configHome, true);
    }

    [Fact]
    public void LogsInAndOutAndAnswersByPermissionLevel()
    {
        bool loggedIn = false, loggedOut = false;
        // The handler records whether the event carried the Editor level, not merely that it
        // fired.
        EventHandler<LoginEventArgs> onLogin = (s, e) => loggedIn = e.PermissionLevel == PermissionLevel.Editor;
        EventHandler onLogout = (s, e) => loggedOut = true;
        _session.LoginSuccess += onLogin;
        _session.LogoutSuccess += onLogout;
        try
        {
            // "Sound, Music" is expected to split on the comma and lose the space, giving two team
            // names. A null teams value later gives an empty list.
            _session.SetLoginSuccess(7, "ed", "ed@example.com", (int)PermissionLevel.Editor, "token", "Sound, Music");
            Assert.True(loggedIn);
            Assert.True(_session.IsAuthenticated);
            Assert.Equal(new[] { "Sound", "Music" }, _session.UserTeams);
            Assert.True(_session.CanPerformOperation(OperationType.EditMetadata));
            Assert.True(_session.CanPerformOperation(OperationType.MarkerEdit));
            Assert.False(_session.CanPerformOperation(OperationType.DeleteFiles));
            Assert.False(_session.CanPerformOperation(OperationType.Import_Create));
            Assert.False(_session.CanPerformOperation(OperationType.ManageUsers));

            // A second login without a logout replaces the first user. As Admin, managing users
            // and deleting collections are allowed.
            _session.SetLoginSuccess(1, "boss", "boss@example.com", (int)PermissionLevel.Admin, "token2", null);
            Assert.True(_session.CanPerformOperation(OperationType.ManageUsers));
            Assert.True(_session.CanPerformOperation(OperationType.Collection_Delete));
            Assert.Empty(_session.UserTeams);

            _session.Logout();
            Assert.True(loggedOut);
            Assert.False(_session.IsAuthenticated);
            Assert.Null(_session.CurrentUsername);
            // After logout, with permissions on, searching is expected to be the only operation
            // still allowed.
            Assert.True(_session.CanPerformOperation(OperationType.SearchAndPlay));
            Assert.False(_session.CanPerformOperation(OperationType.EditMetadata));
        }
        finally
        {
            // The handlers are removed in finally because the singleton outlives this test, and
            // attached handlers would fire in later tests.
            _session.LoginSuccess -= onLogin;
            _session.LogoutSuccess -= onLogout;
        }
    }

    [Fact]
    public void ReaderMaySearchOnlyAndCuratorMayNotManageSettings()
    {
        _session.SetLoginSuccess(3, "reader", "r@example.com", (int)PermissionLevel.Reader, "t", null);
        Assert.True(_session.CanPerformOperation(OperationType.SearchAndPlay));
        Assert.False(_session.CanPerformOperation(OperationType.CreateGroup));
        Assert.False(_session.CanPerformOperation(OperationType.Sound_Update));

        _session.SetLoginSuccess(4, "curator", "c@example.com", (int)PermissionLevel.Curator, "t", null);
        Assert.True(_session.CanPerformOperation(OperationType.DeleteRecords));
        Assert.True(_session.CanPerformOperation(OperationType.ManageImports));
        Assert.False(_session.CanPerformOperation(OperationType.ManageSettings));
    }

    [Fact]
    public void RestrictsOnlyWhenPermissionsAreOnAndTheDatabaseIsShared()
    {
        _session.SetLoginSuccess(3, "reader", "r@example.com", (int)PermissionLevel.Reader, "t", null);

        // With an unshared database, even a Reader may delete files.
        _session.IsCurrentDatabaseShared = false;
        Assert.True(_session.CanPerformOperation(OperationType.DeleteFiles));

        _session.IsCurrentDatabaseShared = true;
        Assert.False(_session.CanPerformOperation(OperationType.DeleteFiles));

        // With permissions off, the current level reads as Admin, so managing settings is allowed
        // as well.
        _session.SetPermissionsEnabled(false);
        Assert.Equal(PermissionLevel.Admin, _session.CurrentPermissionLevel);
        Assert.True(_session.CanPerformOperation(OperationType.ManageSettings));
    }

    [Fact]
    public void TurningPermissionsOnWithNoOneLoggedInLeavesSearchOnly()
    {
        // Toggling off and then on with nobody logged in leaves no user, so editing is refused.
        _session.SetPermissionsEnabled(false);
        _session.SetPermissionsEnabled(true);
        Assert.False(_session.IsAuthenticated);
        Assert.False(_session.CanPerformOperation(OperationType.EditMetadata));
    }

    [Fact]
    public void StoredCredentialsKeepAPasswordWithTheSeparator()
    {
        _session.SetLoginSuccess(5, "ann", "a@example.com", (int)PermissionLevel.Staff, "tok", null);
        // The password contains the pipe that the test name calls the separator. It must load back
        // whole, along with the token from the login above.
        _session.StoreCredentials("ann", "pa|ss");
        Assert.Equal(("ann", "pa|ss", "tok"), _session.LoadStoredCredentials());
        var credPath = Path.Combine(_configHome, "elvezo", ".bhcreds");
        // The file is expected under elvezo/.bhcreds in the config home, readable and writable
        // only by its owner, mode 600.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(credPath));
    }
}

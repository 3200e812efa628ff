/*
 * Keeps the license server's persistent state in one SQLite file: user accounts, login sessions,
 * teams and their members, shared database records with the teams allowed to use them, and a table
 * of recently seen clients with a MAC-to-IP map. A caller builds it with a file path and calls
 * Initialize once, which opens the single connection and creates any missing tables and indexes.
 * After that it can call CreateDefaultAdminIfNeeded and the other methods, all of which run
 * commands on that one connection field. Each method builds a parameterized command, runs it, and
 * returns nothing, a scalar, or rows that a Read helper maps by column position. Dates are stored
 * as round-trip "o" strings and flags as 0/1 integers, and the Read helpers convert both back.
 * Dispose closes the connection.
 */
using elvezo.Helper;
using elvezo.LicenseServer.Entities;
using elvezo.LicenseServer.Security;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;

namespace elvezo.LicenseServer.Data
{
    /// <summary>
    /// Owns one SqliteConnection for its whole lifetime and hands no commands or readers out; every
    /// public method creates, runs and disposes its own command, so callers see only entities,
    /// lists, counts and ids.
    /// </summary>
    public class LicenseServerDb : IDisposable
    {
        /// <summary>
        /// Null until Initialize runs, so every other method has Initialize as a precondition.
        /// Dispose closes and releases it.
        /// </summary>
        private SqliteConnection _connection;
        /// <summary>
        /// Stored by the constructor and read only by Initialize, both to create the folder and to
        /// build the connection string.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Set once by Dispose(bool) so that a second Dispose call does nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Only records the path; no file or connection work happens until Initialize is called.
        /// </summary>
        public LicenseServerDb(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Must run before any other member, because they all use the connection it opens. Table
        /// creation runs right after the open, so a new or empty file gets the full schema before
        /// the first query.
        /// </summary>
        public void Initialize()
        {
            // The folder of dbPath is created when missing before SQLite opens the file; a bare
            // file name is opened in the working directory.
            var directory = Path.GetDirectoryName(_dbPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // The Data Source keyword names the file. The library's default mode opens it for read
            // and write and creates the file when it does not exist yet.
            _connection = new SqliteConnection($"Data Source={_dbPath}");
            _connection.Open();

            CreateTables();
        }

        /// <summary>
        /// Builds the schema. Every statement uses IF NOT EXISTS, so running this against an
        /// existing file leaves the current tables and their data as they are and only adds what is
        /// missing. Existing tables are not altered to match these definitions.
        /// </summary>
        private void CreateTables()
        {
            // One transaction wraps all table and index statements, so a failure part way through
            // leaves none of this call's objects behind.
            using var transaction = _connection.BeginTransaction();
            // Rules that other methods depend on: Users.Username and Teams.TeamName are unique
            // without regard to case (COLLATE NOCASE), so "Admin" collides with "admin". The
            // UNIQUE pairs on UserTeams and TeamDatabases are what the INSERT OR IGNORE methods
            // rely on. ActiveClients and MacIpMappings use the MAC as their primary key, which
            // makes INSERT OR REPLACE act as an upsert. Column order matters because the Read
            // helpers map SELECT * results by position.
            try
            {
                // Users table
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS Users (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            Username TEXT NOT NULL UNIQUE COLLATE NOCASE,
                            PasswordHash TEXT NOT NULL,
                            Email TEXT,
                            PermissionLevel INTEGER NOT NULL DEFAULT 1,
                            CanImport INTEGER NOT NULL DEFAULT 1,
                            CreatedDate TEXT NOT NULL,
                            LastLoginDate TEXT,
                            IsActive INTEGER NOT NULL DEFAULT 1
                        )");

                // Teams table
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS Teams (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            TeamName TEXT NOT NULL UNIQUE COLLATE NOCASE,
                            DefaultPermissionLevel INTEGER NOT NULL DEFAULT 1,
                            DefaultCanImport INTEGER NOT NULL DEFAULT 1,
                            CreatedDate TEXT NOT NULL,
                            CreatedByUserId INTEGER,
                            FOREIGN KEY (CreatedByUserId) REFERENCES Users(Id)
                        )");

                // UserTeams table
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS UserTeams (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            UserId INTEGER NOT NULL,
                            TeamId INTEGER NOT NULL,
                            JoinedDate TEXT NOT NULL,
                            UNIQUE(UserId, TeamId),
                            FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE CASCADE,
                            FOREIGN KEY (TeamId) REFERENCES Teams(Id) ON DELETE CASCADE
                        )");

                // UserSessions table
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS UserSessions (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            UserId INTEGER NOT NULL,
                            SessionToken TEXT NOT NULL UNIQUE,
                            MACAddress TEXT,
                            IPAddress TEXT,
                            LoginTime TEXT NOT NULL,
                            LastActivityTime TEXT NOT NULL,
                            IsActive INTEGER NOT NULL DEFAULT 1,
                            FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE CASCADE
                        )");

                // DatabasePermissions table
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS DatabasePermissions (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            UserId INTEGER NOT NULL,
                            DatabaseUUID TEXT NOT NULL,
                            PermissionLevel INTEGER NOT NULL,
                            FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE CASCADE
                        )");

                // ActiveClients table (persisted for 24/7 monitoring)
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS ActiveClients (
                            MACAddress TEXT PRIMARY KEY,
                            Serial TEXT,
                            LastDateTime TEXT NOT NULL
                        )");

                // MacIpMappings table (persisted for 24/7 monitoring)
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS MacIpMappings (
                            MACAddress TEXT PRIMARY KEY,
                            IPAddress TEXT NOT NULL
                        )");

                // SharedDatabases table
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS SharedDatabases (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            DatabaseUUID TEXT NOT NULL UNIQUE,
                            DatabaseName TEXT NOT NULL,
                            HostIP TEXT NOT NULL,
                            Port INTEGER NOT NULL,
                            CreatedByUserId INTEGER NOT NULL,
                            CreatedDate TEXT NOT NULL,
                            IsActive INTEGER NOT NULL DEFAULT 1,
                            FOREIGN KEY (CreatedByUserId) REFERENCES Users(Id)
                        )");

                // TeamDatabases table - maps teams to databases they can access
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS TeamDatabases (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            TeamId INTEGER NOT NULL,
                            SharedDatabaseId INTEGER NOT NULL,
                            AddedDate TEXT NOT NULL,
                            AddedByUserId INTEGER,
                            UNIQUE(TeamId, SharedDatabaseId),
                            FOREIGN KEY (TeamId) REFERENCES Teams(Id) ON DELETE CASCADE,
                            FOREIGN KEY (SharedDatabaseId) REFERENCES SharedDatabases(Id) ON DELETE CASCADE,
                            FOREIGN KEY (AddedByUserId) REFERENCES Users(Id)
                        )");

                // Indexes for performance
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_users_username ON Users(Username)");
                // Session lookups by token and by user go through GetSessionByToken,
                // UpdateSessionActivity, InvalidateSession and InvalidateAllUserSessions.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_sessions_token ON UserSessions(SessionToken)");
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_sessions_user ON UserSessions(UserId)");
                // The two UserTeams indexes serve both directions of the membership joins: teams
                // for a user, and members or counts for a team.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_userteams_user ON UserTeams(UserId)");
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_userteams_team ON UserTeams(TeamId)");
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_dbperms_user ON DatabasePermissions(UserId)");
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_dbperms_uuid ON DatabasePermissions(DatabaseUUID)");
                // Serves the LastDateTime < cutoff range filter that RemoveInactiveClients runs
                // twice.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_activeclients_lastdatetime ON ActiveClients(LastDateTime)");
                // UUID lookups (GetSharedDatabaseByUUID, UpdateSharedDatabaseIP,
                // DeactivateSharedDatabase) filter on this column.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_shareddbs_uuid ON SharedDatabases(DatabaseUUID)");
                // GetNextAvailablePort and IsPortInUse both filter SharedDatabases by port.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_shareddbs_port ON SharedDatabases(Port)");
                // The two TeamDatabases indexes back the joins from a team to its databases and
                // from a database to its teams, including the user access checks.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_teamdbs_team ON TeamDatabases(TeamId)");
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_teamdbs_db ON TeamDatabases(SharedDatabaseId)");

                // Commit runs only after every CREATE statement above has succeeded.
                transaction.Commit();
            }
            catch
            {
                // Rolls back any tables created before the failing statement, then rethrows so
                // that Initialize fails instead of leaving a half-built schema.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Seeds one account only when the Users table has no rows at all. On a fresh file this
        /// happens once. If every user is later deleted, the next call inserts the seed account
        /// again. The seed password goes through PasswordHelper.HashPassword, so only the hash is
        /// stored.
        /// </summary>
        public void CreateDefaultAdminIfNeeded()
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM Users";
                // SQLite returns COUNT(*) as a 64-bit integer, which the provider hands back as
                // long, hence the direct cast.
                long count = (long)cmd.ExecuteScalar();

                if (count == 0)
                {
                    var defaultAdmin = new User
                    {
                        Username = "admin",
                        PasswordHash = PasswordHelper.HashPassword("admin"),
                        Email = null,
                        PermissionLevel = 3, // Admin
                        CanImport = true,
                        CreatedDate = DateTime.UtcNow,
                        IsActive = true
                    };

                    // The returned Id is not used here; the account is later found by name.
                    CreateUser(defaultAdmin);
                    // The log line carries the seed credentials in plain text.
                    Utils.LogWrite(LogEventType.Information, "Default admin user created (admin/admin)");
                }
            }
        }

        #region User Operations

        /// <summary>
        /// The INSERT and SELECT last_insert_rowid() run as one command. The INSERT yields no rows,
        /// so ExecuteScalar returns the new row's Id from the SELECT. The passed User object's Id
        /// is not set; callers use the return value. A name that matches an existing one, in any
        /// case, breaks the UNIQUE rule, and the SqliteException propagates.
        /// </summary>
        public long CreateUser(User user)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO Users (Username, PasswordHash, Email, PermissionLevel, CanImport, CreatedDate, LastLoginDate, IsActive)
                    VALUES (@username, @passwordHash, @email, @permissionLevel, @canImport, @createdDate, @lastLoginDate, @isActive);
                    SELECT last_insert_rowid();";

            cmd.Parameters.AddWithValue("@username", user.Username);
            cmd.Parameters.AddWithValue("@passwordHash", user.PasswordHash);
            // A null Email is passed as DBNull.Value so that the column receives SQL NULL.
            cmd.Parameters.AddWithValue("@email", (object?)user.Email ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@permissionLevel", user.PermissionLevel);
            cmd.Parameters.AddWithValue("@canImport", user.CanImport ? 1 : 0);
            // The round-trip "o" format keeps full fractional seconds and the kind suffix, and
            // DateTime.Parse in ReadUser reads it back.
            cmd.Parameters.AddWithValue("@createdDate", user.CreatedDate.ToString("o"));
            // The ?. yields a null string when there is no last login, and ?? then turns that into
            // DBNull for a NULL column.
            cmd.Parameters.AddWithValue("@lastLoginDate", (object?)user.LastLoginDate?.ToString("o") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@isActive", user.IsActive ? 1 : 0);

            // last_insert_rowid() always yields an integer, so the null-forgiving cast to long
            // does not meet a null here.
            return (long)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// The explicit COLLATE NOCASE makes the match case-insensitive, so "ADMIN" finds "admin".
        /// Because of the unique column, at most one row can match; no match returns null.
        /// </summary>
        public User? GetUserByUsername(string username)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM Users WHERE Username = @username COLLATE NOCASE";
            cmd.Parameters.AddWithValue("@username", username);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                return ReadUser(reader);
            return null;
        }

        /// <summary>
        /// Returns null when no row has this Id.
        /// </summary>
        public User? GetUserById(long userId)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM Users WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", userId);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                return ReadUser(reader);
            return null;
        }

        /// <summary>
        /// The Username column is declared NOCASE, so this ordering ignores case. An empty table
        /// gives an empty list, not null.
        /// </summary>
        public List<User> GetAllUsers()
        {
            var users = new List<User>();
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM Users ORDER BY Username";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                users.Add(ReadUser(reader));
            }
            return users;
        }

        /// <summary>
        /// Writes every column except PasswordHash and CreatedDate, so a User loaded with any hash
        /// cannot change the stored password through this path. Rows are matched by Id, and an
        /// unknown Id updates nothing without an error. Renaming to a name already taken, in any
        /// case, throws on the unique rule.
        /// </summary>
        public void UpdateUser(User user)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    UPDATE Users
                    SET Username = @username,
                        Email = @email,
                        PermissionLevel = @permissionLevel,
                        CanImport = @canImport,
                        LastLoginDate = @lastLoginDate,
                        IsActive = @isActive
                    WHERE Id = @id";

            cmd.Parameters.AddWithValue("@id", user.Id);
            cmd.Parameters.AddWithValue("@username", user.Username);
            cmd.Parameters.AddWithValue("@email", (object?)user.Email ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@permissionLevel", user.PermissionLevel);
            cmd.Parameters.AddWithValue("@canImport", user.CanImport ? 1 : 0);
            cmd.Parameters.AddWithValue("@lastLoginDate", (object?)user.LastLoginDate?.ToString("o") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@isActive", user.IsActive ? 1 : 0);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Expects a hash that is already computed, as CreateDefaultAdminIfNeeded produces with
        /// PasswordHelper. The value is stored exactly as given.
        /// </summary>
        public void UpdateUserPassword(long userId, string newPasswordHash)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE Users SET PasswordHash = @passwordHash WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", userId);
            cmd.Parameters.AddWithValue("@passwordHash", newPasswordHash);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the row by Id; an unknown Id removes nothing. The schema declares ON DELETE
        /// CASCADE from UserTeams, UserSessions and DatabasePermissions to Users.
        /// Teams.CreatedByUserId, SharedDatabases.CreatedByUserId and TeamDatabases.AddedByUserId
        /// also reference Users, but without CASCADE.
        /// </summary>
        public void DeleteUser(long userId)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM Users WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", userId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Stamps the current UTC time in the same "o" format that CreateUser and UpdateUser use.
        /// </summary>
        public void UpdateLastLogin(long userId)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE Users SET LastLoginDate = @date WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", userId);
            cmd.Parameters.AddWithValue("@date", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads columns by position 0 to 8 in the order of the Users CREATE TABLE. Every query
        /// that feeds it therefore has to return exactly the Users columns in that order: SELECT *
        /// here and u.* in GetTeamMembers. Flags read as true only when the stored value is exactly
        /// 1.
        /// </summary>
        private User ReadUser(SqliteDataReader reader)
        {
            return new User
            {
                Id = reader.GetInt64(0),
                Username = reader.GetString(1),
                PasswordHash = reader.GetString(2),
                Email = reader.IsDBNull(3) ? null : reader.GetString(3),
                PermissionLevel = reader.GetInt32(4),
                CanImport = reader.GetInt32(5) == 1,
                CreatedDate = DateTime.Parse(reader.GetString(6)),
                LastLoginDate = reader.IsDBNull(7) ? null : DateTime.Parse(reader.GetString(7)),
                IsActive = reader.GetInt32(8) == 1
            };
        }

        #endregion

        #region Session Operations

        /// <summary>
        /// Same INSERT-then-last_insert_rowid pattern as CreateUser, and it returns the new session
        /// Id. SessionToken is UNIQUE, so inserting a token that already exists throws, even when
        /// the older row is inactive.
        /// </summary>
        public long CreateSession(UserSession session)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO UserSessions (UserId, SessionToken, MACAddress, IPAddress, LoginTime, LastActivityTime, IsActive)
                    VALUES (@userId, @sessionToken, @macAddress, @ipAddress, @loginTime, @lastActivityTime, @isActive);
                    SELECT last_insert_rowid();";

            cmd.Parameters.AddWithValue("@userId", session.UserId);
            cmd.Parameters.AddWithValue("@sessionToken", session.SessionToken);
            // MAC and IP may both be absent; nulls become DBNull so the columns hold SQL NULL.
            cmd.Parameters.AddWithValue("@macAddress", (object?)session.MACAddress ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ipAddress", (object?)session.IPAddress ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@loginTime", session.LoginTime.ToString("o"));
            cmd.Parameters.AddWithValue("@lastActivityTime", session.LastActivityTime.ToString("o"));
            cmd.Parameters.AddWithValue("@isActive", session.IsActive ? 1 : 0);

            return (long)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// Only rows with IsActive = 1 match, so an invalidated token returns null exactly like an
        /// unknown one. No age or LastActivityTime limit is checked here.
        /// </summary>
        public UserSession? GetSessionByToken(string sessionToken)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM UserSessions WHERE SessionToken = @token AND IsActive = 1";
            cmd.Parameters.AddWithValue("@token", sessionToken);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                return ReadSession(reader);
            return null;
        }

        /// <summary>
        /// Updates the row with this token whether or not it is still active; an unknown token
        /// changes nothing.
        /// </summary>
        public void UpdateSessionActivity(string sessionToken)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE UserSessions SET LastActivityTime = @time WHERE SessionToken = @token";
            cmd.Parameters.AddWithValue("@token", sessionToken);
            cmd.Parameters.AddWithValue("@time", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Marks the session inactive instead of deleting it, so the row and its token stay in the
        /// table while GetSessionByToken stops returning it.
        /// </summary>
        public void InvalidateSession(string sessionToken)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE UserSessions SET IsActive = 0 WHERE SessionToken = @token";
            cmd.Parameters.AddWithValue("@token", sessionToken);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Ends every session the user has in one statement, for example after a password change or
        /// when an account is deactivated by the caller.
        /// </summary>
        public void InvalidateAllUserSessions(long userId)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE UserSessions SET IsActive = 0 WHERE UserId = @userId";
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Positional mapping that follows the UserSessions column order. MACAddress and IPAddress
        /// are the only nullable columns and are checked with IsDBNull.
        /// </summary>
        private UserSession ReadSession(SqliteDataReader reader)
        {
            return new UserSession
            {
                Id = reader.GetInt64(0),
                UserId = reader.GetInt64(1),
                SessionToken = reader.GetString(2),
                MACAddress = reader.IsDBNull(3) ? null : reader.GetString(3),
                IPAddress = reader.IsDBNull(4) ? null : reader.GetString(4),
                LoginTime = DateTime.Parse(reader.GetString(5)),
                LastActivityTime = DateTime.Parse(reader.GetString(6)),
                IsActive = reader.GetInt32(7) == 1
            };
        }

        #endregion

        #region Team Operations

        /// <summary>
        /// Same INSERT-then-last_insert_rowid pattern, returning the new team Id. A team name that
        /// matches an existing one, in any case, throws on the NOCASE unique rule.
        /// </summary>
        public long CreateTeam(Team team)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO Teams (TeamName, DefaultPermissionLevel, DefaultCanImport, CreatedDate, CreatedByUserId)
                    VALUES (@teamName, @defaultPermissionLevel, @defaultCanImport, @createdDate, @createdByUserId);
                    SELECT last_insert_rowid();";

            cmd.Parameters.AddWithValue("@teamName", team.TeamName);
            cmd.Parameters.AddWithValue("@defaultPermissionLevel", team.DefaultPermissionLevel);
            cmd.Parameters.AddWithValue("@defaultCanImport", team.DefaultCanImport ? 1 : 0);
            cmd.Parameters.AddWithValue("@createdDate", team.CreatedDate.ToString("o"));
            // A missing creator id is stored as NULL; CreatedByUserId is the only nullable column
            // in Teams.
            cmd.Parameters.AddWithValue("@createdByUserId", team.CreatedByUserId.HasValue ? (object)team.CreatedByUserId.Value : DBNull.Value);

            return (long)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// Returns null when no team has this Id.
        /// </summary>
        public Team? GetTeamById(long teamId)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM Teams WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", teamId);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                return ReadTeam(reader);
            return null;
        }

        /// <summary>
        /// Matches without regard to case, like GetUserByUsername; at most one row can match.
        /// </summary>
        public Team? GetTeamByName(string teamName)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM Teams WHERE TeamName = @teamName COLLATE NOCASE";
            cmd.Parameters.AddWithValue("@teamName", teamName);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                return ReadTeam(reader);
            return null;
        }

        /// <summary>
        /// Sorted by TeamName using the column's NOCASE collation; an empty table gives an empty
        /// list.
        /// </summary>
        public List<Team> GetAllTeams()
        {
            var teams = new List<Team>();
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM Teams ORDER BY TeamName";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                teams.Add(ReadTeam(reader));
            }
            return teams;
        }

        /// <summary>
        /// Changes only the name and the two default settings; CreatedDate and CreatedByUserId keep
        /// their original values. An unknown Id updates nothing.
        /// </summary>
        public void UpdateTeam(Team team)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    UPDATE Teams
                    SET TeamName = @teamName,
                        DefaultPermissionLevel = @defaultPermissionLevel,
                        DefaultCanImport = @defaultCanImport
                    WHERE Id = @id";

            cmd.Parameters.AddWithValue("@id", team.Id);
            cmd.Parameters.AddWithValue("@teamName", team.TeamName);
            cmd.Parameters.AddWithValue("@defaultPermissionLevel", team.DefaultPermissionLevel);
            cmd.Parameters.AddWithValue("@defaultCanImport", team.DefaultCanImport ? 1 : 0);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The schema declares ON DELETE CASCADE from UserTeams and TeamDatabases to Teams, so
        /// memberships and database assignments are tied to the team row.
        /// </summary>
        public void DeleteTeam(long teamId)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM Teams WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", teamId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Positional mapping for the six Teams columns. GetUserTeams and GetTeamsForDatabase
        /// select t.* so that joined columns do not shift these positions.
        /// </summary>
        private Team ReadTeam(SqliteDataReader reader)
        {
            return new Team
            {
                Id = reader.GetInt64(0),
                TeamName = reader.GetString(1),
                DefaultPermissionLevel = reader.GetInt32(2),
                DefaultCanImport = reader.GetInt32(3) == 1,
                CreatedDate = DateTime.Parse(reader.GetString(4)),
                CreatedByUserId = reader.IsDBNull(5) ? null : reader.GetInt64(5)
            };
        }

        #endregion

        #region UserTeam Operations

        /// <summary>
        /// INSERT OR IGNORE together with UNIQUE(UserId, TeamId) makes a repeated add a silent
        /// no-op, and the first JoinedDate is kept. No row id is returned.
        /// </summary>
        public void AddUserToTeam(long userId, long teamId)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    INSERT OR IGNORE INTO UserTeams (UserId, TeamId, JoinedDate)
                    VALUES (@userId, @teamId, @joinedDate)";

            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@teamId", teamId);
            cmd.Parameters.AddWithValue("@joinedDate", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the membership pair; removing a pair that does not exist changes nothing.
        /// </summary>
        public void RemoveUserFromTeam(long userId, long teamId)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM UserTeams WHERE UserId = @userId AND TeamId = @teamId";
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@teamId", teamId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Joins through UserTeams and returns only Teams columns (t.*) so that ReadTeam's
        /// positions hold. A user with no memberships gives an empty list.
        /// </summary>
        public List<Team> GetUserTeams(long userId)
        {
            var teams = new List<Team>();
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    SELECT t.* FROM Teams t
                    INNER JOIN UserTeams ut ON t.Id = ut.TeamId
                    WHERE ut.UserId = @userId
                    ORDER BY t.TeamName";
            cmd.Parameters.AddWithValue("@userId", userId);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                teams.Add(ReadTeam(reader));
            }
            return teams;
        }

        /// <summary>
        /// Mirror of GetUserTeams: u.* keeps the Users column layout that ReadUser expects, and
        /// names are sorted without regard to case.
        /// </summary>
        public List<User> GetTeamMembers(long teamId)
        {
            var users = new List<User>();
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    SELECT u.* FROM Users u
                    INNER JOIN UserTeams ut ON u.Id = ut.UserId
                    WHERE ut.TeamId = @teamId
                    ORDER BY u.Username";
            cmd.Parameters.AddWithValue("@teamId", teamId);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                users.Add(ReadUser(reader));
            }
            return users;
        }

        /// <summary>
        /// COUNT(*) comes back as long; Convert.ToInt32 narrows it to int for the caller.
        /// </summary>
        public int GetTeamMemberCount(long teamId)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM UserTeams WHERE TeamId = @teamId";
            cmd.Parameters.AddWithValue("@teamId", teamId);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        #endregion

        #region ActiveClients Operations (Persisted for 24/7 Server)

        /// <summary>
        /// Save or update an active client in the database
        /// </summary>
        public void SaveActiveClient(string macAddress, string? serial, DateTime lastDateTime)
        {
            // The MAC is the primary key, so INSERT OR REPLACE removes any existing row for that
            // MAC and writes a new one. Both Serial and LastDateTime are therefore overwritten,
            // and passing a null serial clears a stored one.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    INSERT OR REPLACE INTO ActiveClients (MACAddress, Serial, LastDateTime)
                    VALUES (@macAddress, @serial, @lastDateTime)";

            cmd.Parameters.AddWithValue("@macAddress", macAddress);
            // The cast to object lets ?? pick DBNull.Value when serial is null, which stores SQL
            // NULL.
            cmd.Parameters.AddWithValue("@serial", serial ?? (object)DBNull.Value);
            // RemoveInactiveClients compares this text against its cutoff string, so the value
            // written here must be in the same "o" format and time kind as the cutoff.
            cmd.Parameters.AddWithValue("@lastDateTime", lastDateTime.ToString("o"));

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Remove an active client from the database
        /// </summary>
        public void RemoveActiveClient(string macAddress)
        {
            // Deleting a MAC that is not stored changes nothing.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM ActiveClients WHERE MACAddress = @macAddress";
            cmd.Parameters.AddWithValue("@macAddress", macAddress);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Check if a client exists in ActiveClients
        /// </summary>
        public bool IsClientActive(string macAddress)
        {
            // Reports only whether a row for the MAC exists; the row's age is not checked. The
            // primary key limits the count to 0 or 1.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM ActiveClients WHERE MACAddress = @macAddress";
            cmd.Parameters.AddWithValue("@macAddress", macAddress);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Get all active clients from the database
        /// </summary>
        public Dictionary<string, (string?, DateTime)> GetAllActiveClients()
        {
            // Each MAC is a primary key, so every key is written once. The tuple carries a null
            // serial where the column is NULL.
            var result = new Dictionary<string, (string?, DateTime)>();
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT MACAddress, Serial, LastDateTime FROM ActiveClients";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string mac = reader.GetString(0);
                string? serial = reader.IsDBNull(1) ? null : reader.GetString(1);
                DateTime lastDateTime = DateTime.Parse(reader.GetString(2));
                result[mac] = (serial, lastDateTime);
            }

            return result;
        }

        /// <summary>
        /// Get count of active clients
        /// </summary>
        public int GetActiveClientCount()
        {
            // Counts every stored row regardless of how old its LastDateTime is.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM ActiveClients";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Update the last activity time for a client
        /// </summary>
        public void UpdateClientLastActivity(string macAddress, DateTime lastDateTime)
        {
            // Touches only a row that already exists. An unknown MAC changes nothing, unlike
            // SaveActiveClient, which would insert it.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE ActiveClients SET LastDateTime = @lastDateTime WHERE MACAddress = @macAddress";
            cmd.Parameters.AddWithValue("@macAddress", macAddress);
            cmd.Parameters.AddWithValue("@lastDateTime", lastDateTime.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Remove inactive clients (older than specified minutes)
        /// </summary>
        public List<string> RemoveInactiveClients(int minutesThreshold)
        {
            // Works in two passes with the same cutoff: first it reads the MACs that are older
            // than the cutoff so it can return them, then it deletes exactly that set. The caller
            // learns which clients were dropped.
            var removed = new List<string>();
            // Example: with a threshold of 30 the cutoff is the current UTC time minus 30 minutes.
            // A client last seen 45 minutes ago is listed and removed, while one seen 10 minutes
            // ago stays. A threshold of 0 removes everything older than now.
            var cutoff = DateTime.UtcNow.AddMinutes(-minutesThreshold);

            // Get clients to remove
            using (var cmd = _connection.CreateCommand())
            {
                // The < compares text with text. It orders by time when the stored values and the
                // cutoff are both "o" strings of UTC times, which share one width and suffix.
                cmd.CommandText = "SELECT MACAddress FROM ActiveClients WHERE LastDateTime < @cutoff";
                cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("o"));

                // The reader is closed at the end of this using block, before the DELETE command
                // below is created.
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    removed.Add(reader.GetString(0));
                }
            }

            // Remove them
            using (var cmd = _connection.CreateCommand())
            {
                // Uses the same cutoff string as the SELECT above, so the rows deleted here match
                // the MACs that were collected.
                cmd.CommandText = "DELETE FROM ActiveClients WHERE LastDateTime < @cutoff";
                cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("o"));
                cmd.ExecuteNonQuery();
            }

            // Empty when nothing was older than the cutoff.
            return removed;
        }

        /// <summary>
        /// Clear all active clients
        /// </summary>
        public void ClearAllActiveClients()
        {
            // Removes every row; the MAC-to-IP map is kept and has its own clear method.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM ActiveClients";
            cmd.ExecuteNonQuery();
        }

        #endregion

        #region MacIpMappings Operations (Persisted for 24/7 Server)

        /// <summary>
        /// Save or update a MAC to IP mapping
        /// </summary>
        public void SaveMacIpMapping(string macAddress, string ipAddress)
        {
            // MACAddress is the primary key, so saving a MAC again replaces its IP, and each MAC
            // keeps one mapping.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    INSERT OR REPLACE INTO MacIpMappings (MACAddress, IPAddress)
                    VALUES (@macAddress, @ipAddress)";

            cmd.Parameters.AddWithValue("@macAddress", macAddress);
            cmd.Parameters.AddWithValue("@ipAddress", ipAddress);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Get IP address for a MAC address
        /// </summary>
        public string? GetIpForMac(string macAddress)
        {
            // ExecuteScalar returns null when no row matches, and the "as string" then yields
            // null. IPAddress is NOT NULL, so a found row always gives a string.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT IPAddress FROM MacIpMappings WHERE MACAddress = @macAddress";
            cmd.Parameters.AddWithValue("@macAddress", macAddress);
            return cmd.ExecuteScalar() as string;
        }

        /// <summary>
        /// Get all MAC to IP mappings
        /// </summary>
        public Dictionary<string, string> GetAllMacIpMappings()
        {
            // Keys are the MAC primary keys, so no entry is overwritten while filling the
            // dictionary.
            var result = new Dictionary<string, string>();
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT MACAddress, IPAddress FROM MacIpMappings";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result[reader.GetString(0)] = reader.GetString(1);
            }

            return result;
        }

        /// <summary>
        /// Remove a MAC to IP mapping
        /// </summary>
        public void RemoveMacIpMapping(string macAddress)
        {
            // Deleting a MAC that has no mapping changes nothing.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM MacIpMappings WHERE MACAddress = @macAddress";
            cmd.Parameters.AddWithValue("@macAddress", macAddress);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Clear all MAC to IP mappings
        /// </summary>
        public void ClearAllMacIpMappings()
        {
            // Empties the map; the ActiveClients table is not touched.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM MacIpMappings";
            cmd.ExecuteNonQuery();
        }

        #endregion

        #region SharedDatabase Operations

        /// <summary>
        /// Same INSERT-then-last_insert_rowid pattern, returning the new Id. DatabaseUUID is
        /// UNIQUE, so registering a UUID twice throws. The port is stored as given and is not
        /// checked here; GetNextAvailablePort and IsPortInUse are the checks the caller has.
        /// </summary>
        public long CreateSharedDatabase(SharedDatabase db)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO SharedDatabases (DatabaseUUID, DatabaseName, HostIP, Port, CreatedByUserId, CreatedDate, IsActive)
                    VALUES (@databaseUUID, @databaseName, @hostIP, @port, @createdByUserId, @createdDate, @isActive);
                    SELECT last_insert_rowid();";

            cmd.Parameters.AddWithValue("@databaseUUID", db.DatabaseUUID);
            cmd.Parameters.AddWithValue("@databaseName", db.DatabaseName);
            cmd.Parameters.AddWithValue("@hostIP", db.HostIP);
            cmd.Parameters.AddWithValue("@port", db.Port);
            cmd.Parameters.AddWithValue("@createdByUserId", db.CreatedByUserId);
            cmd.Parameters.AddWithValue("@createdDate", db.CreatedDate.ToString("o"));
            cmd.Parameters.AddWithValue("@isActive", db.IsActive ? 1 : 0);

            return (long)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// Finds the row whether it is active or not; callers that need only live databases check
        /// IsActive on the result.
        /// </summary>
        public SharedDatabase? GetSharedDatabaseByUUID(string databaseUUID)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM SharedDatabases WHERE DatabaseUUID = @uuid";
            cmd.Parameters.AddWithValue("@uuid", databaseUUID);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                return ReadSharedDatabase(reader);
            return null;
        }

        /// <summary>
        /// Any exception is written to the console and turned into null, so the caller gets the
        /// same result for a failed query as for a missing Id.
        /// </summary>
        public SharedDatabase? GetSharedDatabaseById(long id)
        {
            try
            {
                using var cmd = _connection.CreateCommand();
                cmd.CommandText = "SELECT * FROM SharedDatabases WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                    return ReadSharedDatabase(reader);
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GetSharedDatabaseById error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// By default only rows with IsActive = 1 are returned; passing true includes deactivated
        /// ones. Both lists are sorted by name.
        /// </summary>
        public List<SharedDatabase> GetAllSharedDatabases(bool includeInactive = false)
        {
            var databases = new List<SharedDatabase>();
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = includeInactive
                ? "SELECT * FROM SharedDatabases ORDER BY DatabaseName"
                : "SELECT * FROM SharedDatabases WHERE IsActive = 1 ORDER BY DatabaseName";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                databases.Add(ReadSharedDatabase(reader));
            }
            return databases;
        }

        /// <summary>
        /// Matched by Id. It rewrites name, host, port and the active flag, and leaves UUID,
        /// creator and CreatedDate as they were.
        /// </summary>
        public void UpdateSharedDatabase(SharedDatabase db)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    UPDATE SharedDatabases
                    SET DatabaseName = @databaseName,
                        HostIP = @hostIP,
                        Port = @port,
                        IsActive = @isActive
                    WHERE Id = @id";

            cmd.Parameters.AddWithValue("@id", db.Id);
            cmd.Parameters.AddWithValue("@databaseName", db.DatabaseName);
            cmd.Parameters.AddWithValue("@hostIP", db.HostIP);
            cmd.Parameters.AddWithValue("@port", db.Port);
            cmd.Parameters.AddWithValue("@isActive", db.IsActive ? 1 : 0);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Changes only the host address, matched by UUID, and does so for inactive rows too. An
        /// unknown UUID changes nothing.
        /// </summary>
        public void UpdateSharedDatabaseIP(string databaseUUID, string newHostIP)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE SharedDatabases SET HostIP = @hostIP WHERE DatabaseUUID = @uuid";
            cmd.Parameters.AddWithValue("@uuid", databaseUUID);
            cmd.Parameters.AddWithValue("@hostIP", newHostIP);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Soft removal. The row and its team assignments stay, but the database leaves the
        /// active-only results of GetAllSharedDatabases, GetDatabasesForTeam, GetDatabasesForUser
        /// and UserHasAccessToDatabaseByUUID. Its port becomes free again for GetNextAvailablePort
        /// and IsPortInUse.
        /// </summary>
        public void DeactivateSharedDatabase(string databaseUUID)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "UPDATE SharedDatabases SET IsActive = 0 WHERE DatabaseUUID = @uuid";
            cmd.Parameters.AddWithValue("@uuid", databaseUUID);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Hard removal by Id. The schema declares ON DELETE CASCADE from TeamDatabases to
        /// SharedDatabases, so assignments are tied to the row.
        /// </summary>
        public void DeleteSharedDatabase(long id)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM SharedDatabases WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Get the next available port in the 9000-9100 range.
        /// Returns -1 if no ports available.
        /// </summary>
        public int GetNextAvailablePort()
        {
            // Only ports of active rows are collected, so a deactivated database's port can be
            // handed out again.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT Port FROM SharedDatabases WHERE IsActive = 1 ORDER BY Port";

            // Collected into a set so that each candidate port below is checked without another
            // query.
            var usedPorts = new HashSet<int>();
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Ports outside the scanned range are kept in the set too, but they can never
                    // match a candidate.
                    usedPorts.Add(reader.GetInt32(0));
                }
            }

            // Find first available port in range 9000-9100
            for (int port = 9000; port <= 9100; port++)
            {
                if (!usedPorts.Contains(port))
                    return port;
            }

            // Reached only when all 101 ports from 9000 to 9100 belong to active rows.
            return -1; // No available port
        }

        /// <summary>
        /// Counts only active rows, matching the rule in GetNextAvailablePort, so a port held only
        /// by deactivated databases reports as free.
        /// </summary>
        public bool IsPortInUse(int port)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM SharedDatabases WHERE Port = @port AND IsActive = 1";
            cmd.Parameters.AddWithValue("@port", port);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Positional mapping for the eight SharedDatabases columns. GetDatabasesForTeam and
        /// GetDatabasesForUser select sd.* so this layout holds for joined queries as well.
        /// CreatedByUserId is NOT NULL and is read without a null check.
        /// </summary>
        private SharedDatabase ReadSharedDatabase(SqliteDataReader reader)
        {
            return new SharedDatabase
            {
                Id = reader.GetInt64(0),
                DatabaseUUID = reader.GetString(1),
                DatabaseName = reader.GetString(2),
                HostIP = reader.GetString(3),
                Port = reader.GetInt32(4),
                CreatedByUserId = reader.GetInt64(5),
                CreatedDate = DateTime.Parse(reader.GetString(6)),
                IsActive = reader.GetInt32(7) == 1
            };
        }

        #endregion

        #region TeamDatabases Operations

        /// <summary>
        /// Assign a database to a team
        /// </summary>
        public long AssignTeamToDatabase(long teamId, long sharedDatabaseId, long? addedByUserId = null)
        {
            // The INSERT OR IGNORE is followed by a SELECT of the pair's Id. The method therefore
            // returns the Id of the new row, or of the existing row when the pair was already
            // assigned, which makes repeated calls harmless. Any exception is written to the
            // console and returned as -1.
            try
            {
                using var cmd = _connection.CreateCommand();
                cmd.CommandText = @"
                        INSERT OR IGNORE INTO TeamDatabases (TeamId, SharedDatabaseId, AddedDate, AddedByUserId)
                        VALUES (@teamId, @sharedDatabaseId, @addedDate, @addedByUserId);
                        SELECT Id FROM TeamDatabases WHERE TeamId = @teamId AND SharedDatabaseId = @sharedDatabaseId;";

                cmd.Parameters.AddWithValue("@teamId", teamId);
                cmd.Parameters.AddWithValue("@sharedDatabaseId", sharedDatabaseId);
                cmd.Parameters.AddWithValue("@addedDate", DateTime.UtcNow.ToString("o"));
                // A missing userId is stored as SQL NULL, since AddedByUserId is nullable.
                cmd.Parameters.AddWithValue("@addedByUserId", addedByUserId.HasValue ? (object)addedByUserId.Value : DBNull.Value);

                // The INSERT yields no rows, so the scalar comes from the SELECT, which finds the
                // row whether it was just inserted or already there.
                return (long)cmd.ExecuteScalar()!;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"AssignTeamToDatabase error: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Remove a database from a team
        /// </summary>
        public void RemoveTeamFromDatabase(long teamId, long sharedDatabaseId)
        {
            // Deletes only the assignment pair; the team and the database rows stay. A pair that
            // does not exist changes nothing.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "DELETE FROM TeamDatabases WHERE TeamId = @teamId AND SharedDatabaseId = @sharedDatabaseId";
            cmd.Parameters.AddWithValue("@teamId", teamId);
            cmd.Parameters.AddWithValue("@sharedDatabaseId", sharedDatabaseId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Get all teams that have access to a specific database
        /// </summary>
        public List<Team> GetTeamsForDatabase(long sharedDatabaseId)
        {
            var teams = new List<Team>();
            // Errors are logged and then rethrown, so the caller never gets a partial list.
            try
            {
                using var cmd = _connection.CreateCommand();
                // Returns Teams columns only (t.*) so that ReadTeam's fixed positions hold. The
                // database's active flag is not checked here.
                cmd.CommandText = @"
                        SELECT t.* FROM Teams t
                        INNER JOIN TeamDatabases td ON t.Id = td.TeamId
                        WHERE td.SharedDatabaseId = @sharedDatabaseId
                        ORDER BY t.TeamName";
                cmd.Parameters.AddWithValue("@sharedDatabaseId", sharedDatabaseId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    teams.Add(ReadTeam(reader));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GetTeamsForDatabase error: {ex.Message}");
                throw;
            }
            // Reached only when the query succeeded; an empty list means no team is assigned.
            return teams;
        }

        /// <summary>
        /// Get all databases a team can access
        /// </summary>
        public List<SharedDatabase> GetDatabasesForTeam(long teamId)
        {
            // Lists only active databases assigned to the team, sorted by name.
            var databases = new List<SharedDatabase>();
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    SELECT sd.* FROM SharedDatabases sd
                    INNER JOIN TeamDatabases td ON sd.Id = td.SharedDatabaseId
                    WHERE td.TeamId = @teamId AND sd.IsActive = 1
                    ORDER BY sd.DatabaseName";
            cmd.Parameters.AddWithValue("@teamId", teamId);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                databases.Add(ReadSharedDatabase(reader));
            }
            return databases;
        }

        /// <summary>
        /// Get all databases a user can access (through their teams)
        /// </summary>
        public List<SharedDatabase> GetDatabasesForUser(long userId)
        {
            var databases = new List<SharedDatabase>();
            using var cmd = _connection.CreateCommand();
            // DISTINCT removes duplicates that the two joins produce. For example, a user in teams
            // A and B, both assigned database X, would otherwise get X twice. Inactive databases
            // are left out.
            cmd.CommandText = @"
                    SELECT DISTINCT sd.* FROM SharedDatabases sd
                    INNER JOIN TeamDatabases td ON sd.Id = td.SharedDatabaseId
                    INNER JOIN UserTeams ut ON td.TeamId = ut.TeamId
                    WHERE ut.UserId = @userId AND sd.IsActive = 1
                    ORDER BY sd.DatabaseName";
            cmd.Parameters.AddWithValue("@userId", userId);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                databases.Add(ReadSharedDatabase(reader));
            }
            return databases;
        }

        /// <summary>
        /// Check if a user has access to a database through team membership
        /// </summary>
        public bool UserHasAccessToDatabase(long userId, long sharedDatabaseId)
        {
            // Access is granted through any team the user belongs to that has the database
            // assigned. The database's IsActive flag is not part of this check, unlike the UUID
            // variant below.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    SELECT COUNT(*) FROM TeamDatabases td
                    INNER JOIN UserTeams ut ON td.TeamId = ut.TeamId
                    WHERE ut.UserId = @userId AND td.SharedDatabaseId = @sharedDatabaseId";
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@sharedDatabaseId", sharedDatabaseId);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Check if a user has access to a database by UUID
        /// </summary>
        public bool UserHasAccessToDatabaseByUUID(long userId, string databaseUUID)
        {
            // Adds a join to SharedDatabases to match by UUID, and returns true only when the
            // database is also active.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = @"
                    SELECT COUNT(*) FROM TeamDatabases td
                    INNER JOIN UserTeams ut ON td.TeamId = ut.TeamId
                    INNER JOIN SharedDatabases sd ON td.SharedDatabaseId = sd.Id
                    WHERE ut.UserId = @userId AND sd.DatabaseUUID = @uuid AND sd.IsActive = 1";
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@uuid", databaseUUID);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Get the count of teams assigned to a database
        /// </summary>
        public int GetDatabaseTeamCount(long sharedDatabaseId)
        {
            // Counts assignment rows for the database; the UNIQUE pair means each team is counted
            // at most once.
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM TeamDatabases WHERE SharedDatabaseId = @sharedDatabaseId";
            cmd.Parameters.AddWithValue("@sharedDatabaseId", sharedDatabaseId);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        #endregion

        /// <summary>
        /// Runs raw SQL without parameters; within this class it carries only the fixed schema
        /// statements of CreateTables.
        /// </summary>
        private void ExecuteNonQuery(string sql)
        {
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The public entry point: it releases the connection and tells the runtime that no
        /// finalization is needed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls harmless. The null-conditional calls also cover
        /// Dispose on an object whose Initialize never ran.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Close ends the connection to the file and Dispose releases the object; after
                    // this point no other method of the instance can run a command.
                    _connection?.Close();
                    _connection?.Dispose();
                }
                _disposed = true;
            }
        }
    }
}

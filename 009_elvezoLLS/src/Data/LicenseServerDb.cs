/*
 * Stores the license server's users, login sessions, teams, connected clients, client-to-IP
 * mappings and shared database records in one SQLite file, through a single connection that lives
 * as long as the object. Initialize must run first: it opens that connection and builds the
 * schema, and after that each other method creates a short-lived parameterized command on the same
 * connection. Rows are turned back into entities by private Read helpers that read columns by
 * position, so they depend on the column order in the CREATE TABLE statements. Dates are written
 * as round-trip "o" strings and booleans as 1/0 integers, and both are parsed back the same way.
 * Dispose closes and releases the connection at most once.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using elvezo.Helper;
using elvezo.LLS.Entities;
using elvezo.LLS.Security;

namespace elvezo.LLS.Data
{
    /// <summary>
    /// No locking is done here. Every caller shares the one connection opened by Initialize, and
    /// only CreateTables and MigrateClientId group their statements in an explicit transaction.
    /// </summary>
    public class LicenseServerDb : IDisposable
    {
        /// <summary>
        /// Null until Initialize runs. Every method dereferences it with the null-forgiving
        /// operator, so calling any of them before Initialize throws a NullReferenceException.
        /// </summary>
        private SqliteConnection? _connection;
        /// <summary>
        /// Used unchanged both for the directory check and as the Data Source of the connection
        /// string. A relative path therefore resolves against the process's current directory in
        /// both places.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Guards Dispose(bool) so that the connection is closed and disposed at most once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Only stores the path. No file, directory or connection is touched until Initialize is
        /// called.
        /// </summary>
        public LicenseServerDb(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Creates the parent directory when it is missing, opens the connection and then runs
        /// CreateTables. With the default open mode SQLite creates the database file itself if it
        /// does not exist yet.
        /// </summary>
        public void Initialize()
        {
            // Ensure databases directory exists
            var directory = System.IO.Path.GetDirectoryName(_dbPath);
            // GetDirectoryName returns an empty string for a bare file name such as "lls.db". In
            // that case no directory is created and the file ends up in the current directory.
            if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
            {
                // CreateDirectory also creates any missing intermediate folders along the path.
                System.IO.Directory.CreateDirectory(directory!);
            }

            _connection = new SqliteConnection($"Data Source={_dbPath}");
            // The connection stays open until Dispose, and every later command in this class
            // reuses it.
            _connection.Open();

            // Create tables if they don't exist
            CreateTables();
        }

        /// <summary>
        /// Each statement uses IF NOT EXISTS, so running this against an existing file changes
        /// nothing. It also means columns added here later would not reach tables that already
        /// exist, and the Read helpers' positional ordinals must still match the stored column
        /// order.
        /// </summary>
        private void CreateTables()
        {
            // Running all the DDL in one transaction means that a failure part-way through leaves
            // none of this run's tables or indexes behind.
            using var transaction = _connection!.BeginTransaction();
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

                // User-Team assignments (many-to-many)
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

                // User sessions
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

                // Database permissions for specific users
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS DatabasePermissions (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            UserId INTEGER NOT NULL,
                            DatabaseUUID TEXT NOT NULL,
                            PermissionLevel INTEGER NOT NULL,
                            FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE CASCADE
                        )");

                // Active clients table - tracks connected clients
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS ActiveClients (
                            MACAddress TEXT PRIMARY KEY,
                            Serial TEXT,
                            LastDateTime TEXT NOT NULL
                        )");

                // Client IP mappings table - persists clientId to IP mappings
                ExecuteNonQuery(@"
                        CREATE TABLE IF NOT EXISTS MacIpMappings (
                            MACAddress TEXT PRIMARY KEY,
                            IPAddress TEXT NOT NULL
                        )");

                // Shared databases table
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

                // Team-Database assignments (many-to-many)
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
                // GetSessionByToken, UpdateSessionActivity and InvalidateSession all look up
                // sessions by this column.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_sessions_token ON UserSessions(SessionToken)");
                // Serves InvalidateAllUserSessions, which filters sessions by UserId.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_sessions_user ON UserSessions(UserId)");
                // UserTeams is filtered by UserId in GetUserTeams, in GetDatabasesForUser and in
                // both access checks.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_userteams_user ON UserTeams(UserId)");
                // GetTeamMembers and GetTeamMemberCount filter UserTeams by TeamId.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_userteams_team ON UserTeams(TeamId)");
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_dbperms_user ON DatabasePermissions(UserId)");
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_dbperms_uuid ON DatabasePermissions(DatabaseUUID)");
                // RemoveInactiveClients filters ActiveClients with LastDateTime < cutoff, which is
                // a text comparison this index can serve.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_activeclients_lastdatetime ON ActiveClients(LastDateTime)");
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_shareddbs_uuid ON SharedDatabases(DatabaseUUID)");
                // GetNextAvailablePort and IsPortInUse read SharedDatabases by Port.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_shareddbs_port ON SharedDatabases(Port)");
                // TeamDatabases is read by TeamId in GetDatabasesForTeam, and by SharedDatabaseId
                // (next index) in GetTeamsForDatabase and GetDatabaseTeamCount.
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_teamdbs_team ON TeamDatabases(TeamId)");
                ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_teamdbs_db ON TeamDatabases(SharedDatabaseId)");

                transaction.Commit();
            }
            catch
            {
                // Rolling back before rethrowing undoes the statements that already ran. The
                // original exception then propagates out through Initialize to its caller.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Seeds an administrator only when the Users table has no rows at all. Once any user
        /// exists it does nothing, even if that user is not an admin or is inactive. It must run
        /// after Initialize.
        /// </summary>
        public void CreateDefaultAdminIfNeeded()
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Users";
            // SQLite returns COUNT(*) as a 64-bit integer, which Microsoft.Data.Sqlite hands back
            // as a boxed long, so the direct cast matches.
            var count = (long)cmd.ExecuteScalar()!;

            if (count == 0)
            {
                // Create default admin user
                var admin = new User
                {
                    Username = "admin",
                    PasswordHash = PasswordHelper.HashPassword("admin"),
                    Email = null,
                    PermissionLevel = 3, // Admin
                    CanImport = true,
                    CreatedDate = DateTime.UtcNow,
                    IsActive = true
                };

                // Goes through CreateUser, so the seeded row gets the same parameter conversions
                // as any other user. The Id that CreateUser returns is not used.
                CreateUser(admin);
                Utils.LogWrite(LogEventType.Info, "Default admin user created (admin/admin)");
            }
        }

        // ==================== USER OPERATIONS ====================

        public long CreateUser(User user)
        {
            // Inserts the user and returns its new Id in a single command. user.Id is ignored and
            // is not updated on the passed entity.
            using var cmd = _connection!.CreateCommand();
            // The INSERT produces no result set, so ExecuteScalar returns the value of the
            // following SELECT last_insert_rowid(). A Username that matches an existing one
            // case-insensitively violates the UNIQUE COLLATE NOCASE constraint, and the insert
            // throws.
            cmd.CommandText = @"
                    INSERT INTO Users (Username, PasswordHash, Email, PermissionLevel, CanImport, CreatedDate, LastLoginDate, IsActive)
                    VALUES (@username, @passwordHash, @email, @permissionLevel, @canImport, @createdDate, @lastLoginDate, @isActive);
                    SELECT last_insert_rowid();";

            cmd.Parameters.AddWithValue("@username", user.Username);
            cmd.Parameters.AddWithValue("@passwordHash", user.PasswordHash);
            // Microsoft.Data.Sqlite rejects a parameter whose Value is null, so a missing optional
            // value is sent as DBNull.Value to store SQL NULL.
            cmd.Parameters.AddWithValue("@email", user.Email ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@permissionLevel", user.PermissionLevel);
            // Booleans are stored as 1 or 0, and the Read helpers treat only 1 as true.
            cmd.Parameters.AddWithValue("@canImport", user.CanImport ? 1 : 0);
            // The round-trip "o" format keeps full precision and the Kind suffix (Z for UTC). The
            // Read helpers parse it back with DateTime.Parse.
            cmd.Parameters.AddWithValue("@createdDate", user.CreatedDate.ToString("o"));
            cmd.Parameters.AddWithValue("@lastLoginDate", user.LastLoginDate?.ToString("o") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@isActive", user.IsActive ? 1 : 0);

            return (long)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// Returns null when no row matches. Because of the UNIQUE NOCASE constraint on Username,
        /// at most one row can match.
        /// </summary>
        public User? GetUserByUsername(string username)
        {
            using var cmd = _connection!.CreateCommand();
            // COLLATE NOCASE makes the match case-insensitive, so "ADMIN" finds the row stored as
            // "admin". NOCASE folds only ASCII letters.
            cmd.CommandText = "SELECT * FROM Users WHERE Username = @username COLLATE NOCASE";
            cmd.Parameters.AddWithValue("@username", username);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                return ReadUser(reader);
            }
            return null;
        }

        /// <summary>
        /// Returns null when no user has that Id.
        /// </summary>
        public User? GetUserById(long userId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT * FROM Users WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", userId);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                return ReadUser(reader);
            }
            return null;
        }

        /// <summary>
        /// Returns every user, inactive ones included, sorted by Username under that column's
        /// NOCASE collation. An empty table gives an empty list.
        /// </summary>
        public List<User> GetAllUsers()
        {
            var users = new List<User>();
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT * FROM Users ORDER BY Username";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                users.Add(ReadUser(reader));
            }
            return users;
        }

        /// <summary>
        /// Overwrites every listed column from the entity, so fields the caller leaves at default
        /// values are written too. PasswordHash and CreatedDate are not touched here; passwords
        /// change through UpdateUserPassword. An unknown Id updates nothing and raises no error,
        /// while renaming to a name another user already holds (ignoring case) throws on the UNIQUE
        /// constraint.
        /// </summary>
        public void UpdateUser(User user)
        {
            using var cmd = _connection!.CreateCommand();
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
            cmd.Parameters.AddWithValue("@email", user.Email ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@permissionLevel", user.PermissionLevel);
            cmd.Parameters.AddWithValue("@canImport", user.CanImport ? 1 : 0);
            // A null LastLoginDate clears any login time already stored.
            cmd.Parameters.AddWithValue("@lastLoginDate", user.LastLoginDate?.ToString("o") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@isActive", user.IsActive ? 1 : 0);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Stores the hash exactly as given, so hashing must happen before the call, as
        /// CreateDefaultAdminIfNeeded does with PasswordHelper.HashPassword. An unknown userId
        /// changes nothing.
        /// </summary>
        public void UpdateUserPassword(long userId, string newPasswordHash)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "UPDATE Users SET PasswordHash = @passwordHash WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", userId);
            cmd.Parameters.AddWithValue("@passwordHash", newPasswordHash);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the user row by Id. UserTeams, UserSessions and DatabasePermissions reference
        /// Users with ON DELETE CASCADE, while Teams, SharedDatabases and TeamDatabases reference
        /// it without any cascade rule.
        /// </summary>
        public void DeleteUser(long userId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "DELETE FROM Users WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", userId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes the current UTC time in "o" form and touches no other column.
        /// </summary>
        public void UpdateLastLogin(long userId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "UPDATE Users SET LastLoginDate = @date WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", userId);
            cmd.Parameters.AddWithValue("@date", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads by ordinal, following the Users column order in CreateTables (Id at 0 through
        /// IsActive at 8). It therefore only works for queries that return exactly those columns in
        /// that order, such as SELECT * or SELECT u.*.
        /// </summary>
        private User ReadUser(SqliteDataReader reader)
        {
            // DateTime.Parse without styles converts an "o" string ending in Z to local time, so
            // CreatedDate and LastLoginDate come back with Kind Local rather than Utc.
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

        // ==================== SESSION OPERATIONS ====================

        public long CreateSession(UserSession session)
        {
            // Uses the same insert-then-last_insert_rowid pattern as CreateUser and returns the
            // new session Id.
            using var cmd = _connection!.CreateCommand();
            // SessionToken is UNIQUE across all rows, active or not. Invalidated sessions are kept
            // rather than deleted, so reusing any earlier token makes this insert throw.
            cmd.CommandText = @"
                    INSERT INTO UserSessions (UserId, SessionToken, MACAddress, IPAddress, LoginTime, LastActivityTime, IsActive)
                    VALUES (@userId, @sessionToken, @macAddress, @ipAddress, @loginTime, @lastActivityTime, @isActive);
                    SELECT last_insert_rowid();";

            cmd.Parameters.AddWithValue("@userId", session.UserId);
            cmd.Parameters.AddWithValue("@sessionToken", session.SessionToken);
            // The entity's ClientId is stored in the MACAddress column, and ReadSession maps that
            // column back to ClientId.
            cmd.Parameters.AddWithValue("@macAddress", session.ClientId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ipAddress", session.IPAddress ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@loginTime", session.LoginTime.ToString("o"));
            cmd.Parameters.AddWithValue("@lastActivityTime", session.LastActivityTime.ToString("o"));
            cmd.Parameters.AddWithValue("@isActive", session.IsActive ? 1 : 0);

            return (long)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// Finds only rows with IsActive = 1, so a token passed to InvalidateSession returns null
        /// from then on. No expiry based on LastActivityTime is applied here.
        /// </summary>
        public UserSession? GetSessionByToken(string sessionToken)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT * FROM UserSessions WHERE SessionToken = @token AND IsActive = 1";
            cmd.Parameters.AddWithValue("@token", sessionToken);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                return ReadSession(reader);
            }
            return null;
        }

        /// <summary>
        /// Updates the row whether or not it is still active. An unknown token matches nothing and
        /// is silently ignored.
        /// </summary>
        public void UpdateSessionActivity(string sessionToken)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "UPDATE UserSessions SET LastActivityTime = @time WHERE SessionToken = @token";
            cmd.Parameters.AddWithValue("@token", sessionToken);
            cmd.Parameters.AddWithValue("@time", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Marks the session inactive instead of deleting it, so the row and its token stay in the
        /// table.
        /// </summary>
        public void InvalidateSession(string sessionToken)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "UPDATE UserSessions SET IsActive = 0 WHERE SessionToken = @token";
            cmd.Parameters.AddWithValue("@token", sessionToken);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deactivates all of the user's sessions in one statement, including ones that are already
        /// inactive.
        /// </summary>
        public void InvalidateAllUserSessions(long userId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "UPDATE UserSessions SET IsActive = 0 WHERE UserId = @userId";
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads UserSessions columns by position, Id at 0 through IsActive at 7, so it relies on
        /// SELECT * returning the CREATE TABLE column order.
        /// </summary>
        private UserSession ReadSession(SqliteDataReader reader)
        {
            return new UserSession
            {
                Id = reader.GetInt64(0),
                UserId = reader.GetInt64(1),
                SessionToken = reader.GetString(2),
                ClientId = reader.IsDBNull(3) ? null : reader.GetString(3),
                IPAddress = reader.IsDBNull(4) ? null : reader.GetString(4),
                LoginTime = DateTime.Parse(reader.GetString(5)),
                LastActivityTime = DateTime.Parse(reader.GetString(6)),
                IsActive = reader.GetInt32(7) == 1
            };
        }

        // ==================== TEAM OPERATIONS ====================

        public long CreateTeam(Team team)
        {
            // Inserts a team and returns its Id through last_insert_rowid. TeamName is UNIQUE
            // COLLATE NOCASE, so "Sales" and "sales" cannot both exist; the second insert throws.
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO Teams (TeamName, DefaultPermissionLevel, DefaultCanImport, CreatedDate, CreatedByUserId)
                    VALUES (@teamName, @defaultPermissionLevel, @defaultCanImport, @createdDate, @createdByUserId);
                    SELECT last_insert_rowid();";

            cmd.Parameters.AddWithValue("@teamName", team.TeamName);
            cmd.Parameters.AddWithValue("@defaultPermissionLevel", team.DefaultPermissionLevel);
            cmd.Parameters.AddWithValue("@defaultCanImport", team.DefaultCanImport ? 1 : 0);
            cmd.Parameters.AddWithValue("@createdDate", team.CreatedDate.ToString("o"));
            // A missing creator is stored as NULL, which ReadTeam maps back to a null
            // CreatedByUserId.
            cmd.Parameters.AddWithValue("@createdByUserId", team.CreatedByUserId.HasValue ? team.CreatedByUserId.Value : DBNull.Value);

            return (long)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// Returns null when no team has that Id.
        /// </summary>
        public Team? GetTeamById(long teamId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT * FROM Teams WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", teamId);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                return ReadTeam(reader);
            }
            return null;
        }

        /// <summary>
        /// Matches the name case-insensitively, like GetUserByUsername, and returns null when no
        /// team has it.
        /// </summary>
        public Team? GetTeamByName(string teamName)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT * FROM Teams WHERE TeamName = @teamName COLLATE NOCASE";
            cmd.Parameters.AddWithValue("@teamName", teamName);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                return ReadTeam(reader);
            }
            return null;
        }

        /// <summary>
        /// Sorted by TeamName under its NOCASE collation. Returns an empty list when there are no
        /// teams.
        /// </summary>
        public List<Team> GetAllTeams()
        {
            var teams = new List<Team>();
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT * FROM Teams ORDER BY TeamName";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                teams.Add(ReadTeam(reader));
            }
            return teams;
        }

        /// <summary>
        /// Changes only the name and the two defaults; CreatedDate and CreatedByUserId stay as
        /// first stored. An unknown Id is a silent no-op, and a name clash with another team
        /// (ignoring case) throws.
        /// </summary>
        public void UpdateTeam(Team team)
        {
            using var cmd = _connection!.CreateCommand();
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
        /// UserTeams and TeamDatabases rows reference Teams with ON DELETE CASCADE.
        /// </summary>
        public void DeleteTeam(long teamId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "DELETE FROM Teams WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", teamId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Column positions 0 to 5 follow the Teams table. GetUserTeams and GetTeamsForDatabase
        /// select t.*, so the same positions apply to their rows.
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

        // ==================== USER-TEAM OPERATIONS ====================

        public void AddUserToTeam(long userId, long teamId)
        {
            // INSERT OR IGNORE makes repeating an existing user/team pair a no-op because of
            // UNIQUE(UserId, TeamId). The original JoinedDate is kept and no error is reported, so
            // a caller cannot tell a new membership from one that already existed.
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = @"
                    INSERT OR IGNORE INTO UserTeams (UserId, TeamId, JoinedDate)
                    VALUES (@userId, @teamId, @joinedDate)";

            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@teamId", teamId);
            cmd.Parameters.AddWithValue("@joinedDate", DateTime.UtcNow.ToString("o"));

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removing a pair that does not exist deletes nothing and raises no error.
        /// </summary>
        public void RemoveUserFromTeam(long userId, long teamId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "DELETE FROM UserTeams WHERE UserId = @userId AND TeamId = @teamId";
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@teamId", teamId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the user's teams through UserTeams, sorted by name. The UNIQUE pair constraint
        /// means each team appears only once.
        /// </summary>
        public List<Team> GetUserTeams(long userId)
        {
            var teams = new List<Team>();
            using var cmd = _connection!.CreateCommand();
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
        /// Returns members with inactive accounts too, because IsActive is not filtered.
        /// </summary>
        public List<User> GetTeamMembers(long teamId)
        {
            var users = new List<User>();
            using var cmd = _connection!.CreateCommand();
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
        /// Counts membership rows. This equals the number of distinct users, because each user/team
        /// pair can exist only once.
        /// </summary>
        public int GetTeamMemberCount(long teamId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM UserTeams WHERE TeamId = @teamId";
            cmd.Parameters.AddWithValue("@teamId", teamId);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        // ==================== ACTIVE CLIENT OPERATIONS ====================

        public void SaveActiveClient(string clientId, string? serial, DateTime lastDateTime)
        {
            // Upsert keyed by the MACAddress primary key. INSERT OR REPLACE deletes any existing
            // row for clientId and inserts a new one, so every column is overwritten, and a null
            // serial erases a serial stored earlier.
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = @"
                    INSERT OR REPLACE INTO ActiveClients (MACAddress, Serial, LastDateTime)
                    VALUES (@macAddress, @serial, @lastDateTime)";

            cmd.Parameters.AddWithValue("@macAddress", clientId);
            cmd.Parameters.AddWithValue("@serial", serial ?? (object)DBNull.Value);
            // RemoveInactiveClients later compares this text against a UTC cutoff string. A UTC
            // lastDateTime is written ending in Z, while a local one is written with an offset and
            // compares as different text.
            cmd.Parameters.AddWithValue("@lastDateTime", lastDateTime.ToString("o"));

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// An unknown clientId deletes nothing and raises no error.
        /// </summary>
        public void RemoveActiveClient(string clientId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "DELETE FROM ActiveClients WHERE MACAddress = @macAddress";
            cmd.Parameters.AddWithValue("@macAddress", clientId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The count is always 0 or 1, because MACAddress is the primary key.
        /// </summary>
        public bool IsClientActive(string clientId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM ActiveClients WHERE MACAddress = @macAddress";
            cmd.Parameters.AddWithValue("@macAddress", clientId);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Loads the whole table into a dictionary keyed by client id. That key is unique in the
        /// table, so the indexer never overwrites an entry while loading.
        /// </summary>
        public Dictionary<string, (string? serial, DateTime lastDateTime)> GetAllActiveClients()
        {
            var clients = new Dictionary<string, (string? serial, DateTime lastDateTime)>();
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT MACAddress, Serial, LastDateTime FROM ActiveClients";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var clientId = reader.GetString(0);
                var serial = reader.IsDBNull(1) ? null : reader.GetString(1);
                var lastDateTime = DateTime.Parse(reader.GetString(2));
                clients[clientId] = (serial, lastDateTime);
            }
            return clients;
        }

        /// <summary>
        /// Counts every row, however old its LastDateTime is. Stale rows stay until
        /// RemoveInactiveClients or ClearAllActiveClients runs.
        /// </summary>
        public int GetActiveClientCount()
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM ActiveClients";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Unlike SaveActiveClient, this never inserts: a client with no row stays absent, and
        /// Serial is left unchanged.
        /// </summary>
        public void UpdateClientLastActivity(string clientId, DateTime lastDateTime)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "UPDATE ActiveClients SET LastDateTime = @lastDateTime WHERE MACAddress = @macAddress";
            cmd.Parameters.AddWithValue("@macAddress", clientId);
            cmd.Parameters.AddWithValue("@lastDateTime", lastDateTime.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Lists and then deletes rows older than the cutoff, in two separate commands with no
        /// transaction around them. For example, with minutesThreshold 15 the cutoff is the current
        /// UTC time minus 15 minutes: a client last seen 20 minutes ago is returned and deleted,
        /// while one seen 10 minutes ago stays. A threshold of 0 removes every row older than now,
        /// and a negative value moves the cutoff into the future.
        /// </summary>
        public List<string> RemoveInactiveClients(int minutesThreshold)
        {
            var removed = new List<string>();
            // Comparing "o" strings works because they are fixed-width and ordered from year down
            // to fractions of a second. This holds only if the stored values also end in Z.
            var cutoff = DateTime.UtcNow.AddMinutes(-minutesThreshold);

            // The block scope disposes the reader before the DELETE runs on the same connection.
            using (var cmd = _connection!.CreateCommand())
            {
                cmd.CommandText = "SELECT MACAddress FROM ActiveClients WHERE LastDateTime < @cutoff";
                cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("o"));
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    removed.Add(reader.GetString(0));
                }
            }

            using (var cmd = _connection!.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM ActiveClients WHERE LastDateTime < @cutoff";
                // The same cutoff value is bound here as in the SELECT, so the delete uses the
                // same age limit as the list just read.
                cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("o"));
                cmd.ExecuteNonQuery();
            }

            return removed;
        }

        /// <summary>
        /// Empties ActiveClients unconditionally and leaves MacIpMappings as it is.
        /// </summary>
        public void ClearAllActiveClients()
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "DELETE FROM ActiveClients";
            cmd.ExecuteNonQuery();
        }

        // ==================== CLIENT IP MAPPING OPERATIONS ====================

        public void SaveClientIpMapping(string clientId, string ipAddress)
        {
            // Upserts the client's IP by primary key, so a later call for the same clientId
            // replaces the earlier address.
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = @"
                    INSERT OR REPLACE INTO MacIpMappings (MACAddress, IPAddress)
                    VALUES (@macAddress, @ipAddress)";

            cmd.Parameters.AddWithValue("@macAddress", clientId);
            cmd.Parameters.AddWithValue("@ipAddress", ipAddress);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// ExecuteScalar returns null when no row matches, and the as cast then also yields null.
        /// </summary>
        public string? GetIpForClientId(string clientId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT IPAddress FROM MacIpMappings WHERE MACAddress = @macAddress";
            cmd.Parameters.AddWithValue("@macAddress", clientId);

            var result = cmd.ExecuteScalar();
            return result as string;
        }

        /// <summary>
        /// Loads every mapping into a dictionary keyed by client id, which is unique in the table.
        /// </summary>
        public Dictionary<string, string> GetAllClientIpMappings()
        {
            var mappings = new Dictionary<string, string>();
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT MACAddress, IPAddress FROM MacIpMappings";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                mappings[reader.GetString(0)] = reader.GetString(1);
            }
            return mappings;
        }

        /// <summary>
        /// An unknown clientId deletes nothing and raises no error.
        /// </summary>
        public void RemoveClientIpMapping(string clientId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "DELETE FROM MacIpMappings WHERE MACAddress = @macAddress";
            cmd.Parameters.AddWithValue("@macAddress", clientId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes every mapping and leaves ActiveClients untouched.
        /// </summary>
        public void ClearAllClientIpMappings()
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "DELETE FROM MacIpMappings";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Moves a client's rows from oldId to newId in ActiveClients, MacIpMappings and
        /// UserSessions inside one transaction. A failure in any of the five commands rolls them
        /// all back and rethrows. In each table the old row is copied before it is deleted;
        /// reversing that order would leave nothing to copy.
        /// </summary>
        public void MigrateClientId(string oldId, string newId)
        {
            using var transaction = _connection!.BeginTransaction();
            try
            {
                // Update ActiveClients
                using (var cmd = _connection!.CreateCommand())
                {
                    // INSERT with SELECT copies the old row's LastDateTime under newId and writes
                    // newId into Serial as well. If oldId has no row, the SELECT yields nothing
                    // and nothing is inserted. If it does exist, any row already under newId is
                    // replaced.
                    cmd.CommandText = @"
                            INSERT OR REPLACE INTO ActiveClients (MACAddress, Serial, LastDateTime)
                            SELECT @newId, @newId, LastDateTime FROM ActiveClients WHERE MACAddress = @oldId";
                    cmd.Parameters.AddWithValue("@oldId", oldId);
                    cmd.Parameters.AddWithValue("@newId", newId);
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = _connection!.CreateCommand())
                {
                    // Removes the source row once its copy under newId is in place.
                    cmd.CommandText = "DELETE FROM ActiveClients WHERE MACAddress = @oldId";
                    cmd.Parameters.AddWithValue("@oldId", oldId);
                    cmd.ExecuteNonQuery();
                }

                // Update MacIpMappings
                using (var cmd = _connection!.CreateCommand())
                {
                    // Same copy-then-delete step for the IP mapping. A mapping already stored
                    // under newId is overwritten by the old one, but only when oldId has a
                    // mapping.
                    cmd.CommandText = @"
                            INSERT OR REPLACE INTO MacIpMappings (MACAddress, IPAddress)
                            SELECT @newId, IPAddress FROM MacIpMappings WHERE MACAddress = @oldId";
                    cmd.Parameters.AddWithValue("@oldId", oldId);
                    cmd.Parameters.AddWithValue("@newId", newId);
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = _connection!.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM MacIpMappings WHERE MACAddress = @oldId";
                    cmd.Parameters.AddWithValue("@oldId", oldId);
                    cmd.ExecuteNonQuery();
                }

                // Update UserSessions reference
                using (var cmd = _connection!.CreateCommand())
                {
                    // Sessions keep their rows and only have the client id column rewritten,
                    // inactive sessions included.
                    cmd.CommandText = "UPDATE UserSessions SET MACAddress = @newId WHERE MACAddress = @oldId";
                    cmd.Parameters.AddWithValue("@oldId", oldId);
                    cmd.Parameters.AddWithValue("@newId", newId);
                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                // Rolling back undoes every copy and delete already done, so neither id is left
                // half-migrated.
                transaction.Rollback();
                throw;
            }
        }

        // ==================== SHARED DATABASE OPERATIONS ====================

        public long CreateSharedDatabase(SharedDatabase db)
        {
            // Inserts the shared database and returns its new Id. A DatabaseUUID already present,
            // active or not, violates UNIQUE and throws. The table does not enforce unique ports;
            // GetNextAvailablePort and IsPortInUse are the port checks provided here.
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO SharedDatabases (DatabaseUUID, DatabaseName, HostIP, Port, CreatedByUserId, CreatedDate, IsActive)
                    VALUES (@databaseUUID, @databaseName, @hostIP, @port, @createdByUserId, @createdDate, @isActive);
                    SELECT last_insert_rowid();";

            cmd.Parameters.AddWithValue("@databaseUUID", db.DatabaseUUID);
            cmd.Parameters.AddWithValue("@databaseName", db.DatabaseName);
            cmd.Parameters.AddWithValue("@hostIP", db.HostIP);
            cmd.Parameters.AddWithValue("@port", db.Port);
            // CreatedByUserId is NOT NULL in the schema, so it is always bound as a plain value.
            cmd.Parameters.AddWithValue("@createdByUserId", db.CreatedByUserId);
            cmd.Parameters.AddWithValue("@createdDate", db.CreatedDate.ToString("o"));
            cmd.Parameters.AddWithValue("@isActive", db.IsActive ? 1 : 0);

            var newId = (long)cmd.ExecuteScalar()!;
            return newId;
        }

        /// <summary>
        /// Also finds inactive databases, because IsActive is not filtered. Returns null when the
        /// UUID is unknown.
        /// </summary>
        public SharedDatabase? GetSharedDatabaseByUUID(string databaseUUID)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT * FROM SharedDatabases WHERE DatabaseUUID = @uuid";
            cmd.Parameters.AddWithValue("@uuid", databaseUUID);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                return ReadSharedDatabase(reader);
            }
            return null;
        }

        /// <summary>
        /// Any exception, including a parse failure inside ReadSharedDatabase, is written to the
        /// console and turned into null. A null result therefore does not distinguish a missing row
        /// from an error.
        /// </summary>
        public SharedDatabase? GetSharedDatabaseById(long id)
        {
            try
            {
                using var cmd = _connection!.CreateCommand();
                cmd.CommandText = "SELECT * FROM SharedDatabases WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return ReadSharedDatabase(reader);
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GetSharedDatabaseById error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// By default only active rows are returned; passing includeInactive as true returns all of
        /// them. Both queries sort by DatabaseName.
        /// </summary>
        public List<SharedDatabase> GetAllSharedDatabases(bool includeInactive = false)
        {
            var databases = new List<SharedDatabase>();
            using var cmd = _connection!.CreateCommand();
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
        /// The UUID, creator and CreatedDate cannot change through this method. An unknown Id
        /// updates nothing.
        /// </summary>
        public void UpdateSharedDatabase(SharedDatabase db)
        {
            using var cmd = _connection!.CreateCommand();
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
        /// Changes only HostIP, matches by UUID rather than Id, and applies to inactive rows too.
        /// </summary>
        public void UpdateSharedDatabaseIP(string databaseUUID, string newHostIP)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "UPDATE SharedDatabases SET HostIP = @hostIP WHERE DatabaseUUID = @uuid";
            cmd.Parameters.AddWithValue("@uuid", databaseUUID);
            cmd.Parameters.AddWithValue("@hostIP", newHostIP);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Soft delete: the row, its UUID and its TeamDatabases assignments remain. The row drops
        /// out of the active-only queries, and its port counts as free in GetNextAvailablePort.
        /// </summary>
        public void DeactivateSharedDatabase(string databaseUUID)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "UPDATE SharedDatabases SET IsActive = 0 WHERE DatabaseUUID = @uuid";
            cmd.Parameters.AddWithValue("@uuid", databaseUUID);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Hard delete. TeamDatabases rows reference SharedDatabases with ON DELETE CASCADE.
        /// </summary>
        public void DeleteSharedDatabase(long id)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "DELETE FROM SharedDatabases WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Collects the ports of active databases and returns the lowest port in 9001 to 9100 that
        /// is not among them, or -1 when all 100 are taken. For example, active ports 9001, 9002
        /// and 9004 give 9003. Ports used only by inactive rows count as free, and used ports
        /// outside the range have no effect.
        /// </summary>
        public int GetNextAvailablePort()
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT Port FROM SharedDatabases WHERE IsActive = 1 ORDER BY Port";
            var usedPorts = new HashSet<int>();

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    usedPorts.Add(reader.GetInt32(0));
                }
            }

            // Find first available port in range 9001-9100
            for (int port = 9001; port <= 9100; port++)
            {
                if (!usedPorts.Contains(port))
                {
                    return port;
                }
            }

            return -1; // No ports available
        }

        /// <summary>
        /// Counts only active rows, matching GetNextAvailablePort, so a port held by a deactivated
        /// database reports false.
        /// </summary>
        public bool IsPortInUse(int port)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM SharedDatabases WHERE Port = @port AND IsActive = 1";
            cmd.Parameters.AddWithValue("@port", port);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Positions 0 to 7 follow the SharedDatabases columns. The join queries select sd.*, so
        /// the same positions hold for their rows.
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

        // ==================== TEAM-DATABASE ASSIGNMENT OPERATIONS ====================

        public long AssignTeamToDatabase(long teamId, long sharedDatabaseId, long? addedByUserId = null)
        {
            // Any exception is written to the console and reported as a return value of -1, so
            // callers must check for -1 rather than catch an exception.
            try
            {
                using var cmd = _connection!.CreateCommand();
                // INSERT OR IGNORE makes assigning an existing pair a no-op because of
                // UNIQUE(TeamId, SharedDatabaseId). The Id of the pair's row is returned either way.
                cmd.CommandText = @"
                        INSERT OR IGNORE INTO TeamDatabases (TeamId, SharedDatabaseId, AddedDate, AddedByUserId)
                        VALUES (@teamId, @sharedDatabaseId, @addedDate, @addedByUserId);
                        SELECT Id FROM TeamDatabases WHERE TeamId = @teamId AND SharedDatabaseId = @sharedDatabaseId;";

                cmd.Parameters.AddWithValue("@teamId", teamId);
                cmd.Parameters.AddWithValue("@sharedDatabaseId", sharedDatabaseId);
                cmd.Parameters.AddWithValue("@addedDate", DateTime.UtcNow.ToString("o"));
                // A null addedByUserId is stored as NULL.
                cmd.Parameters.AddWithValue("@addedByUserId", addedByUserId.HasValue ? addedByUserId.Value : DBNull.Value);

                // The value comes from the trailing SELECT. An already existing pair therefore
                // returns its original row Id and keeps its original AddedDate and AddedByUserId.
                var newId = (long)cmd.ExecuteScalar()!;
                return newId;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"AssignTeamToDatabase error: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Removing a pair that does not exist deletes nothing and raises no error.
        /// </summary>
        public void RemoveTeamFromDatabase(long teamId, long sharedDatabaseId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "DELETE FROM TeamDatabases WHERE TeamId = @teamId AND SharedDatabaseId = @sharedDatabaseId";
            cmd.Parameters.AddWithValue("@teamId", teamId);
            cmd.Parameters.AddWithValue("@sharedDatabaseId", sharedDatabaseId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Errors are written to the console and then rethrown, so the caller never gets a partial
        /// list.
        /// </summary>
        public List<Team> GetTeamsForDatabase(long sharedDatabaseId)
        {
            var teams = new List<Team>();
            try
            {
                // No IsActive filter is applied, so teams are listed for a deactivated database as
                // well.
                using var cmd = _connection!.CreateCommand();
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
            return teams;
        }

        /// <summary>
        /// Returns only active databases. A deactivated database disappears from a team's list
        /// while its assignment row remains.
        /// </summary>
        public List<SharedDatabase> GetDatabasesForTeam(long teamId)
        {
            var databases = new List<SharedDatabase>();
            using var cmd = _connection!.CreateCommand();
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
        /// Joins the user to teams, teams to assignments and assignments to databases, returning
        /// only active databases sorted by name. DISTINCT is needed because a user reaching the
        /// same database through two teams would otherwise get it twice: membership in teams A and
        /// B, both assigned database X, yields two joined rows but one result.
        /// </summary>
        public List<SharedDatabase> GetDatabasesForUser(long userId)
        {
            var databases = new List<SharedDatabase>();
            using var cmd = _connection!.CreateCommand();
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
        /// Access means at least one of the user's teams is assigned the database. Unlike the UUID
        /// variant, this does not check IsActive, so it returns true for a deactivated database.
        /// </summary>
        public bool UserHasAccessToDatabase(long userId, long sharedDatabaseId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = @"
                    SELECT COUNT(*) FROM TeamDatabases td
                    INNER JOIN UserTeams ut ON td.TeamId = ut.TeamId
                    WHERE ut.UserId = @userId AND td.SharedDatabaseId = @sharedDatabaseId";
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@sharedDatabaseId", sharedDatabaseId);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Applies the same team-based rule as UserHasAccessToDatabase, but resolves the database
        /// by UUID and counts only active ones.
        /// </summary>
        public bool UserHasAccessToDatabaseByUUID(long userId, string databaseUUID)
        {
            using var cmd = _connection!.CreateCommand();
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
        /// Counts assignment rows, which equals the number of distinct teams because of
        /// UNIQUE(TeamId, SharedDatabaseId). Deactivated databases are counted as well.
        /// </summary>
        public int GetDatabaseTeamCount(long sharedDatabaseId)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM TeamDatabases WHERE SharedDatabaseId = @sharedDatabaseId";
            cmd.Parameters.AddWithValue("@sharedDatabaseId", sharedDatabaseId);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Runs one parameterless statement and discards any result. CreateTables uses it for every
        /// DDL statement.
        /// </summary>
        private void ExecuteNonQuery(string sql)
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Releases the connection through Dispose(true) and tells the GC that no finalization is
        /// needed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is false only when called from a finalizer, where managed objects such as the
        /// connection must not be touched. _disposed is set in both cases, so a second call does
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // The null-conditional calls make this do nothing when Initialize never ran
                    // and no connection exists.
                    _connection?.Close();
                    _connection?.Dispose();
                }
                _disposed = true;
            }
        }
    }
}

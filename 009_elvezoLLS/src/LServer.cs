/*
 * Runs the LAN license server. A TCP server hands out a limited number of seats from the activated
 * license to clients and tracks those clients by id and by IP. The same server also handles user,
 * team, session and shared-database requests, which are stored through LicenseServerDb. RunServer
 * wires the TCP events, loads the persisted tables, starts listening, starts a one-minute health
 * timer and then waits for cancellation; it saves state when it exits. Seats live in
 * _activeClients, ids map to IPs in _ClientIPTable, and connection times are kept per IP in
 * _ClientInfos; grants, releases and heartbeats change these under _lock and are mirrored to the
 * database. Every reply goes to _LastGuid, which each event sets before it replies, so handlers
 * only reply after MessageReceived or ClientConnected has set it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using elvezo.License;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ReactiveUI;
using elvezo.Tcp;
using elvezo.Helper;
using elvezo.LLS.Data;
using elvezo.LLS.Entities;
using elvezo.LLS.Security;

namespace elvezo.LLS
{
    /// <summary>
    /// Single object, reached through Instance, that holds all seat, client and permission state.
    /// The TCP event handlers and the timer callback share that state and can run on different
    /// threads, which is why the seat tables are concurrent dictionaries and why seat changes take
    /// _lock.
    /// </summary>
    public class LServer
    {
        /// <summary>
        /// Backing field for Instance. It is created on the first read of that property and is
        /// reused for the rest of the process.
        /// </summary>
        private static LServer _Inst;
        /// <summary>
        /// Kept in a field so the System.Threading.Timer that drives CheckClientHealth stays
        /// referenced while the server runs; an unreferenced timer can be collected and stop
        /// firing. RunServer disposes it in its finally block.
        /// </summary>
        private Timer _pingTimer;
        /// <summary>
        /// Port read from ServerOptions in RunServer. It is also echoed to admin clients as the
        /// port half of "ServerInfo".
        /// </summary>
        private int _ServerPort = 0;
        private bool _Ssl = false;
        /// <summary>
        /// TCP server created in RunServer. Every send, client listing and event subscription in
        /// this class goes through it, so the handlers and CheckClientHealth assume RunServer has
        /// already assigned it.
        /// </summary>
        private BHTcpServer _Server = null;
        private bool _IsCancelPingThread = false;
        #region FIELDS

        /// <summary>
        /// Guards the seat table together with the LManager quantity checks. A grant, release, id
        /// migration or heartbeat update therefore sees a count and a table that agree, and two
        /// clients cannot race for the last seat.
        /// </summary>
        private readonly object _lock = new object();


        /// <summary>
        /// Seats in use. The key is the client id sent in CLIENTINFO, and the value holds that id
        /// plus the UTC time of its last heartbeat. CheckClientHealth frees entries that have been
        /// quiet for more than three minutes, and ReleaseLicense frees them on disconnect or
        /// CLIENTCLOSED.
        /// </summary>
        private readonly ConcurrentDictionary<string, TimeSerialRecord> _activeClients = new ConcurrentDictionary<string, TimeSerialRecord>();
        /// <summary>
        /// Connection times keyed by IP alone, without the port. Several connections from one
        /// machine therefore share one entry, and each new connection overwrites it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ClientInfo> _ClientInfos = new ConcurrentDictionary<string, ClientInfo>();
        private ConcurrentDictionary<string, string> _ClientIPTable = new ConcurrentDictionary<string, string>(); // Key is the Id of Client and value is IPAddress
        /// <summary>
        /// Legacy JSON file of active clients. LoadInfos imports it into the database once and then
        /// deletes it.
        /// </summary>
        private readonly String _infosFile = "infos.json";//Database json file with information saved 
        /// <summary>
        /// Legacy JSON file of id-to-IP pairs. LoadClientIPTable merges it into _ClientIPTable and
        /// the database and then deletes it.
        /// </summary>
        private readonly String _mac2IPTableFile = "mactable.json"; // key is the MAC Address and value is the IP Address
        private string _ServerIp = "";
        private string _CertFile = "";
        private string _CertPass = "";
        private bool _DebugMessages = true;
        private bool _AcceptInvalidCerts = true;
        private bool _MutualAuth = true;
        // Kept per message flow, so a reply goes to the client whose message is being handled
        // even when another client's message arrives meanwhile.
        private readonly AsyncLocal<Guid> _ReplyGuid = new AsyncLocal<Guid>();
        /// <summary>
        /// Shorthand for the current flow's reply target. SendResponse and the handlers send to it,
        /// so each event must set it before it sends any reply.
        /// </summary>
        private Guid _LastGuid { get => _ReplyGuid.Value; set => _ReplyGuid.Value = value; }
        /// <summary>
        /// IP, without a port, of the last connection that passed the LS_Login name and password
        /// check; it is empty until then. SendMsgToAdmin and the LS_AdminInfoChange branch compare
        /// client IPs against it.
        /// </summary>
        private string _AdminClient = "";
        
        // user permission system
        private LicenseServerDb _userDb;
        /// <summary>
        /// Serialises the database work of the port and shared-database handlers. The user, team
        /// and session handlers call _userDb without taking this lock.
        /// </summary>
        private readonly object _userDbLock = new object();

        #endregion

        /// <summary>
        /// Seat record that is also persisted. Its members are public fields, which is why
        /// LoadInfos passes IncludeFields when it reads the legacy file: System.Text.Json skips
        /// fields unless that option is set.
        /// </summary>
        private class TimeSerialRecord
        {
            /// <summary>
            /// UTC time of the last heartbeat or grant. CheckClientHealth compares it with
            /// DateTime.UtcNow.
            /// </summary>
            public DateTime LastDateTime;
            /// <summary>
            /// Client id the seat belongs to. MigrateClientIdIfNeeded rewrites it when the seat
            /// moves to a new key.
            /// </summary>
            public string Serial;
        }

        #region METHODS

        /// <summary>
        /// Lazily creates the single instance on first access; later reads return the same object.
        /// </summary>
        public static LServer Instance => _Inst ?? (_Inst = new LServer());


        #region CLIENTLIST

        /// <summary>
        /// Writes each in-memory seat to the database, one row per client. The method only adds or
        /// updates rows; it removes none, so rows for clients already gone from _activeClients are
        /// left to RemoveActiveClient and ClearAllActiveClients. It does nothing when _userDb is
        /// null because the permission system failed to start.
        /// </summary>
        private void SaveInfos()
        {
            try
            {
                if (_userDb != null)
                {
                    foreach (var kvp in _activeClients)
                    {
                        _userDb.SaveActiveClient(kvp.Key, kvp.Value.Serial, kvp.Value.LastDateTime);
                    }
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine(ex.Message, true);
            }
        }

        /// <summary>
        /// Rebuilds _activeClients from the database, then merges in any legacy infos.json entries
        /// and deletes that file. When an id appears in both, the database row wins. RunServer
        /// calls this before the server starts listening, and afterwards it drops any seats that
        /// were loaded.
        /// </summary>
        private void LoadInfos()
        {
            try
            {
                if (_userDb != null)
                {
                    // The table is cleared before it is refilled, so a reload keeps no ids that
                    // are no longer in the database.
                    var clients = _userDb.GetAllActiveClients();
                    _activeClients.Clear();
                    foreach (var kvp in clients)
                    {
                        _activeClients[kvp.Key] = new TimeSerialRecord
                        {
                            Serial = kvp.Value.Item1,
                            LastDateTime = kvp.Value.Item2
                        };
                    }
                    // LManager's seat count is set to the size of the loaded table. GrantLicense
                    // compares that count with TotalQuantity.
                    LManager.Instance.ActivatedQuantity = _activeClients.Count;

                    // migrate from legacy infos.json if it exists
                    String sFilePath = Path.Combine(ServerUtils.GetLocalDocumentsFolder(), _infosFile);
                    if (File.Exists(sFilePath))
                    {
                        try
                        {
                            // IncludeFields lets the serializer fill TimeSerialRecord's public
                            // fields. Without it, each record would come back with a null Serial
                            // and a default time.
                            var legacyLoaded = JsonSerializer.Deserialize<ConcurrentDictionary<string, TimeSerialRecord>>(
                                File.ReadAllText(sFilePath), new JsonSerializerOptions { IncludeFields = true });
                            // A null or empty map imports nothing, but the file is still deleted
                            // below.
                            if (legacyLoaded != null && legacyLoaded.Count > 0)
                            {
                                Console2.WriteLine($"Migrating {legacyLoaded.Count} active clients from {_infosFile} to database...", true);
                                foreach (var kvp in legacyLoaded)
                                {
                                    // Only ids missing from the database are imported. A run over
                                    // a partly migrated file therefore adds no duplicates and does
                                    // not overwrite newer rows.
                                    if (!_activeClients.ContainsKey(kvp.Key))
                                    {
                                        _activeClients[kvp.Key] = kvp.Value;
                                        _userDb.SaveActiveClient(kvp.Key, kvp.Value.Serial, kvp.Value.LastDateTime);
                                    }
                                }
                                LManager.Instance.ActivatedQuantity = _activeClients.Count;
                            }
                            // This line is reached only when reading, parsing and saving all
                            // succeeded. A file that throws on the way stays on disk, and the
                            // import is tried again on the next start.
                            File.Delete(sFilePath);
                            Console2.WriteLine($"Deleted legacy file: {_infosFile}", true);
                        }
                        catch (Exception ex)
                        {
                            Console2.WriteLine($"Migration warning for {_infosFile}: {ex.Message}", true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine(ex.Message, true);
            }


        }

        /// <summary>
        /// Writes each id-to-IP pair to the database. Like SaveInfos, it removes no rows for pairs
        /// already dropped from the table.
        /// </summary>
        private void SaveClientIPTable()
        {
            try
            {
                if (_userDb != null)
                {
                    foreach (var kvp in _ClientIPTable)
                    {
                        _userDb.SaveClientIpMapping(kvp.Key, kvp.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine(ex.Message, true);
            }
        }

        /// <summary>
        /// Follows the same pattern as LoadInfos for the id-to-IP table. Database rows come first,
        /// then legacy mactable.json entries whose key is not yet known are added and saved, and
        /// then the file is deleted.
        /// </summary>
        private void LoadClientIPTable()
        {
            try
            {
                if (_userDb != null)
                {
                    // Loaded before the legacy merge, so the ContainsKey test below sees the
                    // database state.
                    var mappings = _userDb.GetAllClientIpMappings();
                    _ClientIPTable.Clear();
                    foreach (var kvp in mappings)
                    {
                        _ClientIPTable[kvp.Key] = kvp.Value;
                    }

                    // migrate from legacy mactable.json if it exists
                    String sFilePath = Path.Combine(ServerUtils.GetLocalDocumentsFolder(), _mac2IPTableFile);
                    if (File.Exists(sFilePath))
                    {
                        try
                        {
                            // A plain string-to-string map, so this deserialisation needs no
                            // serializer options.
                            var legacyMappings = JsonSerializer.Deserialize<ConcurrentDictionary<string, string>>(
                                File.ReadAllText(sFilePath));
                            if (legacyMappings != null && legacyMappings.Count > 0)
                            {
                                Console2.WriteLine($"Migrating {legacyMappings.Count} MAC-IP mappings from {_mac2IPTableFile} to database...", true);
                                foreach (var kvp in legacyMappings)
                                {
                                    if (!_ClientIPTable.ContainsKey(kvp.Key))
                                    {
                                        _ClientIPTable[kvp.Key] = kvp.Value;
                                        _userDb.SaveClientIpMapping(kvp.Key, kvp.Value);
                                    }
                                }
                            }
                            // As with infos.json, an exception before this line keeps the file for
                            // the next start.
                            File.Delete(sFilePath);
                            Console2.WriteLine($"Deleted legacy file: {_mac2IPTableFile}", true);
                        }
                        catch (Exception ex)
                        {
                            Console2.WriteLine($"Migration warning for {_mac2IPTableFile}: {ex.Message}", true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine(ex.Message, true);
            }
        }
        /// <summary>
        /// Timer callback, run at once and then every minute from RunServer. It first frees seats
        /// whose last heartbeat is more than three minutes old. It then pings each connected client
        /// with REQUEST_LICENSE_EXPIRE; clients answer with RESPONSE_LICENSE_EXPIRE and their "id",
        /// and MessageReceived uses that answer to refresh LastDateTime. Because this is async
        /// void, the timer thread gets control back at the first await, and the remaining pings and
        /// the broadcast finish in the background.
        /// </summary>
        private async void CheckClientHealth(object state)
        {
            // Check for dead clients 
            var isPrinted = false;
            List<String> clientForRemove = new List<string>();
            // Removing seats and adjusting LManager's count happen under _lock. C# does not allow
            // await inside a lock, so the pings run after the lock is released.
            lock (_lock)
            {
                var utcNow = DateTime.UtcNow;
                // Keys returns a snapshot of the dictionary, so removing entries inside this loop
                // does not disturb the enumeration.
                foreach (var serialNumber in _activeClients.Keys)
                {
                    try
                    {
                        // Example: a seat last refreshed 3.5 minutes ago gives 3.5 > 3 and is
                        // freed; a seat refreshed 2 minutes ago stays. The limit is measured
                        // against UTC on both sides.
                        if ((utcNow - _activeClients[serialNumber].LastDateTime).TotalMinutes > 3)
                        {
                            Console2.WriteLine("[!] Client " + serialNumber + " No Response -> Release License", true);
                            // Release the License
                            _activeClients.TryRemove(serialNumber, out _);
                            // Each freed seat calls DecreaseAvailableLicenses once, which matches
                            // the single IncreaseAvailableLicenses call made in GrantLicense when
                            // the seat was taken.
                            LManager.Instance.DecreaseAvailableLicenses();
                            // Collected so the database rows can be removed after the scan.
                            clientForRemove.Add(serialNumber);
                            isPrinted = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console2.WriteLine(ex.Message, true);
                    }
                }
                // Database rows are removed after the scan, still under the lock, for exactly the
                // ids freed in memory.
                foreach (var serialNumber in clientForRemove)
                {
                    _userDb?.RemoveActiveClient(serialNumber);
                }
            }

            // The quantity report is printed only when at least one seat was freed in this run.
            if (isPrinted)
            {
                PrintQuantityInfo();
            }

            // Ping clients to make sure they are connected 
            foreach (ClientMetadata client in _Server.ListClients())
            {
                try
                {
                    // _ClientInfos is keyed by IP alone, matching how ClientConnected stores it.
                    var (ip, _) = GetIPPortData(client.IpPort);
                    // The indexer throws when ClientConnected never recorded this IP. The general
                    // catch below then logs it, and this client gets no ping in this round.
                    var clientInfo = _ClientInfos[ip];
                    clientInfo.LastPing = DateTime.Now.Ticks;
                    // The ping is only the message name, with no metadata attached.
                    await _Server.SendAsync(client.Guid, MESSAGE_TYPE.REQUEST_LICENSE_EXPIRE.ToString());
                }
                catch (IOException ioEx)
                {
                    Console2.WriteLine("[d] Ping failed to client " + client.IpPort + " - client likely disconnected: " + ioEx.Message, true);
                }
                catch (System.Net.Sockets.SocketException sockEx) when (sockEx.ErrorCode == 10053 || sockEx.ErrorCode == 10054 || sockEx.ErrorCode == 10060)
                {
                    // 10053: Connection aborted, 10054: Connection reset, 10060: Connection timed out
                    Console2.WriteLine($"[d] Ping failed to client {client.IpPort} - normal disconnect (error {sockEx.ErrorCode})", true);
                }
                catch (Exception ex)
                {
                    Console2.WriteLine(ex.Message, true);
                }
            }

            // After the pings, each connected client receives the refreshed seat counts and client
            // list.
            SendServerInfoToAll();
        }

        /// <summary>
        /// Reverse lookup in _ClientIPTable. It returns the first id whose IP equals ip, or an
        /// empty string when none does. When several ids share an IP, which one comes first depends
        /// on the dictionary's enumeration order. Callers treat the empty string as an unknown
        /// client.
        /// </summary>
        private string GetClientIdFromIP(string ip)
        {
            foreach (string key in _ClientIPTable.Keys)
            {
                if (_ClientIPTable[key] == ip)
                {
                    return key;
                }
            }

            return "";
        }

        /// <summary>
        /// Tells the newer UUID ids from older ones by shape alone: the id must contain a dash and
        /// have at least 32 characters. Example: a 36-character GUID string passes;
        /// "AA-BB-CC-DD-EE-FF" has dashes but only 17 characters and fails; null fails.
        /// </summary>
        private bool IsUUID(string id)
        {
            return id != null && id.Contains('-') && id.Length >= 32;
        }

        /// <summary>
        /// Migrates a LAN client from MAC-based ID to UUID-based ID.
        /// Called when a client sends its new UUID after the update.
        /// </summary>
        private void MigrateClientIdIfNeeded(string newClientId, string clientIP)
        {
            // An id that is not UUID-shaped never triggers a migration.
            if (!IsUUID(newClientId)) return;

            // Under _lock so moving the seat cannot interleave with a grant, release or heartbeat
            // for the same client.
            lock (_lock)
            {
                // Find the old MAC-based ID for this IP
                string oldId = "";
                // Picks the first non-UUID id registered for the same IP and stops there. If that
                // IP carries several old ids, only one is moved per call.
                foreach (var kvp in _ClientIPTable)
                {
                    if (kvp.Value == clientIP && !IsUUID(kvp.Key) && kvp.Key != newClientId)
                    {
                        oldId = kvp.Key;
                        break;
                    }
                }

                // Nothing to move when this IP has no old-style id.
                if (string.IsNullOrEmpty(oldId)) return;

                Console2.WriteLine($"Migrating client ID from MAC ({oldId}) to UUID ({newClientId}) for IP {clientIP}", true);

                // Migrate in-memory active clients
                if (_activeClients.TryRemove(oldId, out var serial))
                {
                    // The record keeps its LastDateTime. The seat moves to the new key without a
                    // new grant and without changing LManager's count.
                    serial.Serial = newClientId; // update serial in the record
                    _activeClients.TryAdd(newClientId, serial);
                }

                // Migrate in-memory IP table
                _ClientIPTable.TryRemove(oldId, out _);
                // Only the old key is dropped here, and the database is asked to migrate it. The
                // CLIENTINFO handler writes the new id's IP mapping right after this call returns.
                _userDb?.MigrateClientId(oldId, newClientId);
            }
        }

        /// <summary>
        /// Function for Granting the License, add the Id to License Activation List
        /// </summary>
        /// <param name="clientId"> para should be the clent id to identify the user </param>
        private bool GrantLicense(string clientId)
        {
            // Grants or confirms a seat for clientId. It returns false when the license is not
            // Activated or no seat is free. For an id that already holds a seat it returns true
            // without touching the count. Example: with TotalQuantity 5 and ActivatedQuantity 5, a
            // new id gets false; with ActivatedQuantity 4, the id is added,
            // IncreaseAvailableLicenses is called and the row is saved.
            lock (_lock)
            {
                // compare the status to resolve invalid case
                if (LManager.Instance.ActivatedLicense.LicenseStatus != LICENSE_STATUS.Activated)
                {
                    return false;
                }

                if (_activeClients.ContainsKey(clientId)) return true;
                // The capacity check and the insert happen inside one lock, so two clients cannot
                // both take the last seat.
                if (LManager.Instance.ActivatedQuantity < LManager.Instance.TotalQuantity)
                {
                    try
                    {
                        // IncreaseAvailableLicenses runs before the record is added. If anything
                        // below throws, the catch logs it and the method falls through to return
                        // false.
                        LManager.Instance.IncreaseAvailableLicenses();
                        TimeSerialRecord timeSerialRecord = new TimeSerialRecord()
                        {
                            LastDateTime = DateTime.UtcNow,
                            Serial = clientId
                        };
                        _activeClients.TryAdd(clientId,
                            timeSerialRecord);
                        // The seat is persisted at once, so the database matches memory if the
                        // process stops.
                        _userDb?.SaveActiveClient(clientId, timeSerialRecord.Serial, timeSerialRecord.LastDateTime);
                        return true;
                    }

                    catch (Exception ex)
                    {
                        Console2.WriteLine(ex.Message, true);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Function to chek whether is available for license granting
        /// </summary>
        private bool IsAvailableLicese()
        {
            // Read-only check under _lock. The answer can be stale by the time a caller acts on
            // it, and GrantLicense repeats the check inside its own lock.
            lock (_lock)
            {
                return LManager.Instance.ActivatedQuantity < LManager.Instance.TotalQuantity;
            }
        }

        /// <summary>
        /// Function for Relasing the License, remove the Id from License Activation List
        /// </summary>
        /// <param name="clientId"> para should be the clent id to identify the user </param>
        private bool ReleaseLicense(string clientId)
        {
            // Frees clientId's seat and returns true only if that id held one. An empty or unknown
            // id returns false and leaves the counts alone, so callers can pass any disconnecting
            // client's looked-up id.
            lock (_lock)
            {
                try
                {
                    // The removal decides the outcome. The LManager count and the database row
                    // change only for an id that was present, so a second release of the same id
                    // does nothing.
                    if (_activeClients.TryRemove(clientId, out _))
                    {
                        LManager.Instance.DecreaseAvailableLicenses();
                        _userDb?.RemoveActiveClient(clientId);
                        return true;
                    }
                }

                catch (Exception ex)
                {
                    Console2.WriteLine(ex.Message, true);
                }

                return false;
            }
        }

        /// <summary>
        /// Helping function for IP Address and Port Data Parsing - "192.168.4.136:51150"
        /// </summary>
        /// <param name="IpPort"> IP:PORT valued string</param>
        /// <returns> IP, Port </returns>
        private (string, string) GetIPPortData(string IpPort)
        {
            // Null, empty or colon-free input returns two empty strings. Callers then look up an
            // IP of "" and find nothing.
            if (IpPort == null || IpPort.Length == 0 || !IpPort.Contains(":"))
            {
                return ("", "");
            }

            var dataStr = IpPort.Split(':');
            return (dataStr[0], dataStr[1]);
        }

        #endregion

        /// <summary>
        /// Displays Quantity Run Status
        /// </summary>
        private void PrintQuantityInfo()
        {
            // Prints nothing until a license is loaded.
            if (LManager.Instance.ActivatedLicense != null)
            {
                // An Activated license gets a short cyan summary of total and in-use seats. Any
                // other status takes the branch below, which adds a status line.
                if (LManager.Instance.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Activated)
                {

                    string quantityInfo = "Total Quantity: " + LManager.Instance.ActivatedLicense.Quantity + Environment.NewLine +
                                          $"In Use {LManager.Instance.ActivatedQuantity} of {LManager.Instance.ActivatedLicense.Quantity}";
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console2.WriteLine(quantityInfo, true);
                    Console.ResetColor();
                }
                else
                {
                    string quantityInfo = "Total Quantity: " + LManager.Instance.ActivatedLicense.Quantity + Environment.NewLine +
                                          "License Status: " + LManager.Instance.ActivatedLicense.LicenseStatus + Environment.NewLine;
                    // Of the other statuses, only Ended also shows the in-use count.
                    if (LManager.Instance.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Ended)
                    {
                        quantityInfo += $"In Use {LManager.Instance.ActivatedQuantity} of {LManager.Instance.ActivatedLicense.Quantity} on Older Version";
                    }

                    // The colour follows the status: Expired prints in dark red, and any other
                    // non-activated status prints in dark yellow.
                    if (LManager.Instance.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Activated)
                    {
                        Console.ForegroundColor = ConsoleColor.Cyan;
                    }
                    else if (LManager.Instance.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Expired)
                    {
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.DarkYellow;
                    }

                    Console2.WriteLine(quantityInfo, true);
                    Console.ResetColor();
                }
            }
        }

        /// <summary>
        /// Passes exceptions raised inside the TCP library to ServerUtils' log as errors. ToString
        /// keeps the exception type and stack trace.
        /// </summary>
        private void ExceptionEncountered(object sender, ExceptionEventArgs e)
        {
            ServerUtils.ServerLogWrite(LogEventType.Error, e.Exception.ToString());
        }

        /// <summary>
        /// Sends msg to the admin connection if one has logged in and is still connected. The admin
        /// connection is found by comparing each client's IP with _AdminClient, and the first match
        /// wins. Errors are only logged. Being async void, it returns to the caller before the send
        /// completes.
        /// </summary>
        private async void SendMsgToAdmin(string msg, Dictionary<string, object> metadata)
        {
            if (_AdminClient != "")
            {
                try
                {
                    // _AdminClient holds only an IP, so any connection from the admin's machine
                    // can match here.
                    var adminClients = _Server.ListClients().Where(x => GetIPPortData(x.IpPort).Item1 == _AdminClient);
                    var adminClient = adminClients.FirstOrDefault();
                    if (adminClient != null)
                    {
                        await _Server.SendAsync(adminClient.Guid, msg, metadata);
                    }
                }
                catch (Exception ex)
                {
                    Console2.WriteLine(ex.Message, true);
                }
            }
        }

        // Send License Server Infotraion to All clients including Admin 
        private async void SendServerInfoToAll()
        {
            // Sends each connected client the same kind of summary: license quantity, seats in
            // use, number of connections and a per-connection list.
            IEnumerable<ClientMetadata> clients = _Server.ListClients();
            foreach (ClientMetadata client in clients)
            {
                try
                {
                    string ipPort = client.IpPort;
                    // The list is rebuilt for every recipient from the connections current at that
                    // moment.
                    List<ClientInfo> lInfo = GetClientInfos();
                    // update OnlineClients data
                    if (ipPort.Length > 0)
                    {
                        // A connection missing from the list is appended with HasLicense "No". For
                        // an existing one, LastPing is set to now on the list's copy only;
                        // GetClientInfos builds new ClientInfo objects, so _ClientInfos is not
                        // changed.
                        ClientInfo clientInfo = lInfo.Where(x => x.IpPort == ipPort).FirstOrDefault();
                        if (clientInfo == null)
                        {
                            lInfo.Add(new ClientInfo
                            {
                                IpPort = ipPort,
                                LastConnect = DateTime.Now.Ticks,
                                LastPing = DateTime.Now.Ticks,
                                HasLicense = "No"
                            });
                        }
                        else
                        {
                            clientInfo.IpPort = ipPort;
                            clientInfo.LastPing = DateTime.Now.Ticks;
                        }
                    }



                    // Nothing is sent while no license is loaded. "Available" carries the
                    // license's total quantity, not the number of free seats.
                    if (client != null && LManager.Instance.ActivatedLicense != null)
                    {
                        await _Server.SendAsync(client.Guid, MESSAGE_TYPE.RESPONSE_CLIENT_INFO.ToString(),
                            new Dictionary<string, object>
                     {
                         { "Available", LManager.Instance.ActivatedLicense.Quantity },
                         { "InUse", LManager.Instance.ActivatedQuantity },
                         { "Connections", _Server.ListClients().Count() },
                         { "Clients", lInfo }
                     });
                    }
                }
                catch (Exception ex)
                {
                    Console2.WriteLine(ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Records the connection's times under its IP, creating the entry on first connect, and
        /// then broadcasts the updated client list.
        /// </summary>
        private void ClientConnected(object sender, ConnectionEventArgs args)
        {
            // Set before any reply, so replies from this flow go to the client that just
            // connected.
            _LastGuid = args.Client.Guid;

            Console2.WriteLine("Client connected: " + args.Client, true);

            try
            {
                var (ip, _) = GetIPPortData(args.Client.IpPort);
                // A reconnect from a known IP reuses its entry and overwrites IpPort with the new
                // port.
                if (_ClientInfos.ContainsKey(ip))
                {
                    _ClientInfos[ip].IpPort = args.Client.IpPort;
                    _ClientInfos[ip].LastConnect = DateTime.Now.Ticks;
                    _ClientInfos[ip].LastPing = DateTime.Now.Ticks;
                }
                else
                {
                    _ClientInfos[ip] = new ClientInfo
                    {
                        IpPort = args.Client.IpPort,
                        LastConnect = DateTime.Now.Ticks,
                        LastPing = DateTime.Now.Ticks
                    };
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine(ex.Message, true);
            }

            // Broadcast after the entry exists, so the new client already appears in the list it
            // and others receive.
            SendServerInfoToAll();
        }

        /// <summary>
        /// A dropped connection frees the seat of whatever id is mapped to its IP. Because the
        /// lookup goes by IP, this also happens when another connection from the same machine is
        /// still open. With no mapping the id is empty and ReleaseLicense returns false; the report
        /// and the broadcast run either way.
        /// </summary>
        private void ClientDisconnected(object sender, DisconnectionEventArgs args)
        {
            try
            {
                Console2.WriteLine("Client disconnected: " + args.Client + ": " + args.Reason.ToString(), true);

                // Release the License
                var (ip, _) = GetIPPortData(args.Client.IpPort);
                var clientId = GetClientIdFromIP(ip);
                bool isSuccess = ReleaseLicense(clientId);
                if (isSuccess)
                {
                    Console2.WriteLine("-------" + args.Client.IpPort + " released the License!-------", true);
                }

                PrintQuantityInfo();
                SendServerInfoToAll();
            }
            catch (Exception ex)
            {
                Console2.WriteLine(ex.Message, true);
            }
        }

        /// <summary>
        /// Get the recent information about clients connected to Server
        /// </summary>
        /// <returns></returns>
        private List<ClientInfo> GetClientInfos()
        {
            // Builds one ClientInfo per current connection. Connection times come from
            // _ClientInfos, and the seat status comes from _activeClients through the IP-to-id
            // lookup.
            List<ClientInfo> clientInfos = new List<ClientInfo>();
            foreach (ClientMetadata client in _Server.ListClients())
            {
                try
                {
                    var (ip, _) = GetIPPortData(client.IpPort);
                    // DateTime.MinValue.Ticks is 0, so a connection never recorded in _ClientInfos
                    // reports 0 for both times.
                    long lastPing = DateTime.MinValue.Ticks;
                    if (_ClientInfos.ContainsKey(ip))
                    {
                        lastPing = _ClientInfos[ip].LastPing;
                    }

                    long lastConnect = DateTime.MinValue.Ticks;
                    if (_ClientInfos.ContainsKey(ip))
                    {
                        lastConnect = _ClientInfos[ip].LastConnect;
                    }

                    // HasLicense is "Yes" only when the IP maps to an id and that id holds a seat.
                    var id = GetClientIdFromIP(ip);
                    var hasLicense = false;
                    if (id.Length > 0)
                    {
                        hasLicense = _activeClients.ContainsKey(id);
                    }

                    clientInfos.Add(new ClientInfo
                    {
                        IpPort = client.IpPort,
                        HasLicense = hasLicense ? "Yes" : "No",
                        LastConnect = lastConnect,
                        LastPing = lastPing
                    });

                }
                catch (Exception ex)
                {
                    Console2.WriteLine(ex.Message, true);
                }
            }

            return clientInfos;
        }

        /// <summary>
        /// when the license is changed, send the changed license to clients
        /// </summary>
        public async void SendLicenseToClients()
        {
            // Pushes the current license to clients after it changes. The first pass covers
            // clients that already hold a seat; the second covers connected clients without one,
            // for as long as seats remain. Both passes go through SendLicenseToClient, which
            // grants or confirms a seat before sending.
            IEnumerable<ClientMetadata> clients = _Server.ListClients();
            // first send to granted clients
            foreach (KeyValuePair<string, TimeSerialRecord> kvp in _activeClients)
            {
                // Each seated id is expected to have an IP in _ClientIPTable. The first connection
                // with that IP receives the license.
                var ip = _ClientIPTable[kvp.Key];
                var client = clients.Where(x => GetIPPortData(x.IpPort).Item1 == ip).FirstOrDefault();
                if (client != null)
                {
                    await SendLicenseToClient(client.Guid, GetIPPortData(client.IpPort).Item1);
                }
            }

            // then send to the clients who has no license
            foreach (ClientMetadata client in clients)
            {
                // A client whose IP has no id gets an empty id here, and SendLicenseToClient then
                // returns false for it without sending.
                var id = GetClientIdFromIP(GetIPPortData(client.IpPort).Item1);
                // IsAvailableLicese is checked for each client, so seats are handed out in the
                // order ListClients returns connections until none remain.
                if (IsAvailableLicese() && !_activeClients.ContainsKey(id))
                {
                    await SendLicenseToClient(client.Guid, GetIPPortData(client.IpPort).Item1);
                }
            }
        }

        /// <summary>
        /// Maps the flag set to the string older clients read: "Both" when SERVER_ADDON is set,
        /// otherwise "None".
        /// </summary>
        private static string GetLegacyServerAddOn(LICENSE_FLAGS flags)
        {
            if (!flags.HasFlag(LICENSE_FLAGS.SERVER_ADDON)) return "None";
            return "Both";
        }

        /// <summary>
        /// Grants a seat to the id mapped to ip and then sends the license fields to guid as
        /// RESPONSE_CERT_LAN. It returns false without sending when the IP has no id or no seat can
        /// be granted, and also when an exception is logged. Otherwise it returns the result of the
        /// send. A non-empty licStatus replaces the license's own status in the reply.
        /// </summary>
        public async Task<bool> SendLicenseToClient(Guid guid, string ip, string licStatus = "")
        {
            try
            {
                // The id comes from the IP table that CLIENTINFO fills. An IP that never sent
                // CLIENTINFO has no id here.
                var clientId = GetClientIdFromIP(ip);
                if (clientId.Length == 0)
                {
                    return false;
                }
                // For a seat holder GrantLicense returns true without counting again, so resending
                // the license to it does not change the seat count.
                if (!GrantLicense(clientId))
                {
                    return false;
                }

                elvezo.License.License lic = LManager.Instance.ActivatedLicense;
                // Unlike the CLIENTINFO reply, this field set carries no permission or
                // offline-override options.
                return await _Server.SendAsync(guid, MESSAGE_TYPE.RESPONSE_CERT_LAN.ToString(), new Dictionary<string, object>{
                                                                                                { "Type", lic.GetType().Name},
                                                                                                { "Version", lic.Version.ToString()},
                                                                                                { "UserName", lic.UserName},
                                                                                                { "LicenseName", lic.LicenseName},
                                                                                                { "DeviceType", lic.DeviceType.ToString()},
                                                                                                { "DeviceSerial", lic.DeviceSerial},
                                                                                                { "Email", lic.Email},
                                                                                                { "Key", lic.Key},
                                                                                                { "Os", lic.Os },
                                                                                                { "UserID", lic.UserID},
                                                                                                { "SubscriptionType", lic.SubscriptionType.ToString()},
                                                                                                { "Certification", lic.Certification},
                                                                                                { "License_Key", lic.License_Key},
                                                                                                { "SubscriptionEnd", lic.SubscriptionEnd.ToString("yyyy-MM-dd")},
                                                                                                { "LicenseFlags", (int)lic.LicenseFlags},
                                                                                                { "ServerAddOn", GetLegacyServerAddOn(lic.LicenseFlags)},
                                                                                                { "Notes", lic.Notes},
                                                                                                { "SearchString", lic.SearchString},
                                                                                                { "LicenseStatus", licStatus == "" ? lic.LicenseStatus : licStatus},
                                                                                                { "Tag", lic.Tag},
                                                                                                { "IsOffline", lic.IsOffline}
                                                                                            });
            }
            catch (Exception ex)
            {
                Console2.WriteLine(ex.Message, true);
            }

            return false;
        }

        /// <summary>
        /// Entry point for every asynchronous message. The payload is decoded as UTF-8 text and
        /// compared with MESSAGE_TYPE names, and the matching branch reads the metadata. Unknown
        /// texts and null data get no reply. As an async void event handler, it does not let the
        /// TCP library wait for its replies to finish.
        /// </summary>
        private async void MessageReceived(object sender, MessageReceivedEventArgs args)

        {
            // Must come first, because every reply below, including those sent in the Handle
            // methods, goes to _LastGuid.
            _LastGuid = args.Client.Guid;

            if (args.Data != null)
            {
                var (clientIP, _) = GetIPPortData(args.Client.IpPort);
                var strReceivedMessage = Encoding.UTF8.GetString(args.Data);
                // Heartbeat answer to the ping from CheckClientHealth. Its "id" refreshes that
                // seat's LastDateTime in memory and in the database. Ids that hold no seat are
                // ignored, so a heartbeat cannot create a seat.
                if (strReceivedMessage == MESSAGE_TYPE.RESPONSE_LICENSE_EXPIRE.ToString())
                {
                    var metadata = args.Metadata;
                    if (metadata != null)
                    {
                        // The lock keeps this refresh from racing CheckClientHealth's removal of
                        // the same seat.
                        lock (_lock)
                        {
                            // Update the timer status
                            var serial = metadata.TryGetValue("id", out var idValue) ? idValue?.ToString() : null;
                            // A missing "id" key or a null value gives null, and nothing is
                            // updated.
                            if (serial != null && _activeClients.ContainsKey(serial))
                            {
                                var now = DateTime.UtcNow;
                                _activeClients[serial].LastDateTime = now;
                                _userDb?.UpdateClientLastActivity(serial, now);
                            }
                        }
                    }
                }
                else if (strReceivedMessage == MESSAGE_TYPE.LS_AdminInfoChange.ToString())
                {
                    try
                    {
                        var metadata = args.Metadata;
                        // Only the IP that last passed LS_Login may change the admin name and
                        // password. Any other sender, and a message without metadata, gets
                        // BAD_REQUEST.
                        if (metadata != null && clientIP == _AdminClient)
                        {
                            // The new values are stored in ServerOptions and saved; the next
                            // LS_Login is compared against them.
                            ServerOptions.Instance.MainOption.AdminName = metadata["UserName"].ToString();
                            ServerOptions.Instance.MainOption.AdminPassword = metadata["Password"].ToString();
                            ServerOptions.Instance.SaveMainOption();
                            await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_CHANGE_ADMIN_PASSWORD.ToString(),
                                new Dictionary<string, object>{
                                { "status", RESPONSE_CODE.SUCCESS}
                                });
                        }
                        else
                        {
                            await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_CHANGE_ADMIN_PASSWORD.ToString(),
                                new Dictionary<string, object>{
                                { "status", RESPONSE_CODE.BAD_REQUEST}
                                });
                        }
                    }
                    catch (Exception ex)
                    {
                        Console2.WriteLine(ex.Message, true);
                    }
                }
                else if (strReceivedMessage == MESSAGE_TYPE.LS_SyncCloudInfo.ToString())
                {
                    // The sync runs on a background scheduler, so this branch sends no direct
                    // reply. The outcome reaches the admin through SendMsgToAdmin.
                    OnSyncLicense();
                }
                else if (strReceivedMessage == MESSAGE_TYPE.ClientList.ToString())
                {
                    try
                    {
                        var clients = _Server.ListClients();

                        // With no license loaded, an EmptyContainer supplies the fields, so the
                        // reply can still be built.
                        var lic = LManager.Instance.ActivatedLicense ?? new EmptyContainer();
                        await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_SERVER_INFO.ToString(),
                            new Dictionary<string, object>
                         {
                             { "status", RESPONSE_CODE.SUCCESS },
                             { "ServerInfo",  Utils.GetLocalIPAddress2() + ":" + _ServerPort},
                             { "UserID",  lic.UserID},
                             { "UserName",  lic.UserName},
                             { "UserEmail",  lic.Email},
                             { "LicID",  lic.LicenseID},
                             { "LicVersion",  lic.Version.ToString()},
                             { "LicSubscription",  lic.SubscriptionType.ToString()},
                             { "LicEndDate",  lic.SubscriptionEndString},
                             { "LicenseFlags",  (int)lic.LicenseFlags},
                             { "ServerAddOn",  GetLegacyServerAddOn(lic.LicenseFlags)},
                             { "Quantity", lic.Quantity },
                             { "LicType",  lic.DeviceType.ToString()},
                             { "LicStatus",  lic.LicenseStatus},
                             { "Available", lic.Quantity },
                             { "InUse", LManager.Instance.ActivatedQuantity },
                             { "IsOffline", lic.IsOffline.ToString()},
                             { "Connections",  clients.Count()},
                             { "Clients",  GetClientInfos()}
                         });
                    }
                    catch (Exception ex)
                    {
                        Console2.WriteLine(ex.Message, true);
                    }
                }
                else if (strReceivedMessage == MESSAGE_TYPE.LS_Login.ToString())
                {
                    try
                    {
                        var metadata = args.Metadata;
                        if (metadata != null)
                        {
                            var jUserName = metadata["UserName"].ToString();
                            var jPassword = metadata["Password"].ToString();
                            // Compares the sent name and password with the stored admin values. On
                            // a match, the server info goes to the sender and its IP becomes
                            // _AdminClient.
                            if (ServerOptions.Instance.MainOption.AdminName == jUserName && ServerOptions.Instance.MainOption.AdminPassword == jPassword)
                            {
                                //Admin Logged In
                                var clients = _Server.ListClients();
                                var lic = LManager.Instance.ActivatedLicense ?? new EmptyContainer();
                                await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_SERVER_INFO.ToString(),
                            new Dictionary<string, object>
                                    { {"status", RESPONSE_CODE.SUCCESS },
                                         { "ServerInfo",  Utils.GetLocalIPAddress2() + ":" + _ServerPort},
                                         { "UserID",  lic.UserID},
                                         { "UserName",  lic.UserName},
                                         { "UserEmail",  lic.Email},
                                         { "LicID",  lic.LicenseID},
                                         { "LicVersion",  lic.Version.ToString()},
                                         { "LicSubscription",  lic.SubscriptionType.ToString()},
                                         { "LicEndDate",  lic.SubscriptionEndString},
                                         { "LicenseFlags",  (int)lic.LicenseFlags},
                                         { "ServerAddOn",  GetLegacyServerAddOn(lic.LicenseFlags)},
                                         { "Quantity", lic.Quantity},
                                         { "LicType",  lic.DeviceType.ToString()},
                                         { "LicStatus",  lic.LicenseStatus},
                                         { "Available", lic.Quantity },
                                         { "InUse", LManager.Instance.ActivatedQuantity },
                                         { "IsOffline", lic.IsOffline.ToString()},
                                         { "Connections",  clients.Count()},
                                         { "Clients",  GetClientInfos()}
                                    });
                                Console.ForegroundColor = ConsoleColor.White;
                                Console2.WriteLine("Adminstrator Logged In Successfully!", false);
                                Console.ResetColor();
                                // Recorded after the reply is sent. From then on, admin-only
                                // messages such as LS_AdminInfoChange are accepted from this IP.
                                _AdminClient = GetIPPortData(args.Client.IpPort).Item1;
                            }
                            else
                            {
                                // A failed login gets NOT_FOUND, and _AdminClient keeps its
                                // previous value.
                                await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_SERVER_INFO.ToString(),
                                    new Dictionary<string, object>{
                                { "status", RESPONSE_CODE.NOT_FOUND}
                                    });
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console2.WriteLine("No Matched User Name/Password!", false);
                                Console.ResetColor();
                            }

                            // Runs after either outcome, so every client sees the current
                            // connection list.
                            SendServerInfoToAll();
                        }
                        else
                        {

                            // A login without any metadata gets BAD_REQUEST and leaves
                            // _AdminClient unchanged.
                            await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_SERVER_INFO.ToString(),
                                new Dictionary<string, object>{
                                { "status", RESPONSE_CODE.BAD_REQUEST}
                                });
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console2.WriteLine("Requested Admin LogIn But No Found Metadata!", false);
                            Console.ResetColor();
                        }


                    }
                    catch (Exception ex)
                    {
                        Console2.WriteLine(ex.Message, true);
                    }

                }
                else if (strReceivedMessage == MESSAGE_TYPE.CLIENTINFO.ToString())
                {
                    try
                    {
                        var metadata = args.Metadata;
                        if (metadata == null)
                        {
                            await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_LICENSE_SERVER_STATUS.ToString());
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console2.WriteLine($"{GetIPPortData(args.Client.IpPort).Item1} requested a License, but there is No Client ID", false);
                            Console.ResetColor();
                            PrintQuantityInfo();
                        }
                        else
                        {
                            // An empty id gets a bare RESPONSE_LICENSE_SERVER_STATUS, no seat, and
                            // no IP mapping.
                            var id = metadata["id"].ToString();
                            if (id == null || id.Length == 0)
                            {
                                await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_LICENSE_SERVER_STATUS.ToString());
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console2.WriteLine($"{GetIPPortData(args.Client.IpPort).Item1} requested a License, but there is No Client ID", false);
                                Console.ResetColor();
                                PrintQuantityInfo();
                            }
                            else
                            {
                                // Order here: an old MAC-style id for this IP is migrated first,
                                // then the new id's IP mapping is stored and persisted. The
                                // mapping is stored even when no seat can be granted below.
                                MigrateClientIdIfNeeded(id, args.Client.IpPort.Split(':')[0]);
                                // The IP is stored without its port. A later CLIENTINFO with the
                                // same id from another IP moves the id to that IP.
                                _ClientIPTable[id] = args.Client.IpPort.Split(':')[0];
                                _userDb?.SaveClientIpMapping(id, args.Client.IpPort.Split(':')[0]);


                                // A missing license, or one that is neither Activated nor
                                // Available, gets a status reply that carries this server's device
                                // serial instead of a certificate.
                                if (LManager.Instance.ActivatedLicense is null
                                    || (LManager.Instance.ActivatedLicense.LicenseStatus != LICENSE_STATUS.Activated
                                        && LManager.Instance.ActivatedLicense.LicenseStatus != LICENSE_STATUS.Available))

                                {
                                    await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_LICENSE_SERVER_STATUS.ToString(),

                                        new Dictionary<string, object>
                                            { { "DeviceSerial", "LAN_" + LManager.Instance._cpu_id + ":" + Environment.MachineName } });

                                    Console.ForegroundColor = ConsoleColor.Red;
                                    Console2.WriteLine($"{GetIPPortData(args.Client.IpPort).Item1} requested a License, but none are available currently.", false);
                                    Console.ResetColor();
                                    PrintQuantityInfo();
                                }
                                else
                                {
                                    // An Available license passes the check above, but
                                    // GrantLicense requires Activated. Such a client therefore
                                    // lands in the else branch and receives a certificate marked
                                    // QTYUSED.
                                    if (GrantLicense(id))
                                    {

                                        var lic = LManager.Instance.ActivatedLicense;
                                        // Besides the fields SendLicenseToClient sends, this reply
                                        // adds the permission and offline-override options from
                                        // ServerOptions and TEAMS_ADDON as a boolean.
                                        await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_CERT_LAN.ToString(),
                                            new Dictionary<string, object> {
                                                { "Type", lic.GetType().Name},
                                                { "Version", lic.Version.ToString()},
                                                { "UserName", lic.UserName},
                                                { "LicenseName", lic.LicenseName},
                                                { "DeviceType", lic.DeviceType.ToString()},
                                                { "DeviceSerial", lic.DeviceSerial},
                                                { "Email", lic.Email},
                                                { "Key", lic.Key},
                                                { "Os", lic.Os },
                                                { "UserID", lic.UserID},
                                                { "SubscriptionType", lic.SubscriptionType.ToString()},
                                                { "Certification", lic.Certification},
                                                { "License_Key", lic.License_Key},
                                                { "SubscriptionEnd", lic.SubscriptionEnd.ToString("yyyy-MM-dd")},
                                                { "LicenseFlags", (int)lic.LicenseFlags},
                                                { "ServerAddOn", GetLegacyServerAddOn(lic.LicenseFlags)},
                                                { "Notes", lic.Notes},
                                                { "SearchString", lic.SearchString},
                                                { "LicenseStatus", lic.LicenseStatus},
                                                { "Tag", lic.Tag},
                                                { "IsOffline", lic.IsOffline},
                                                { "PermissionsEnabled", ServerOptions.Instance.MainOption.PermissionsEnabled},
                                                { "DisablePasswordChanging", ServerOptions.Instance.MainOption.DisablePasswordChanging},
                                                { "TeamsAddonEnabled", lic.LicenseFlags.HasFlag(LICENSE_FLAGS.TEAMS_ADDON)},
                                                { "ServerOfflineOverride", ServerOptions.Instance.MainOption.ServerOfflineOverride},
                                                { "ClientsOfflineOverride", ServerOptions.Instance.MainOption.ClientsOfflineOverride}
                                            });

                                        string message = "-------" + GetIPPortData(args.Client.IpPort).Item1 + " granted a License-------";
                                        Console2.WriteLine(message, true);

                                        PrintQuantityInfo();
                                        SendServerInfoToAll();
                                    }
                                    else
                                    {
                                        // Reached when no seat is free or the license is not
                                        // Activated. The same fields are sent, but LicenseStatus
                                        // is QTYUSED instead of the license's own status.
                                        var lic = LManager.Instance.ActivatedLicense;
                                        await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_CERT_LAN.ToString(),
                                            new Dictionary<string, object> {
                                                { "Type", lic.GetType().Name},
                                                { "Version", lic.Version.ToString()},
                                                { "UserName", lic.UserName},
                                                { "LicenseName", lic.LicenseName},
                                                { "DeviceType", lic.DeviceType.ToString()},
                                                { "DeviceSerial", lic.DeviceSerial},
                                                { "Email", lic.Email},
                                                { "Key", lic.Key},
                                                { "Os", lic.Os},
                                                { "UserID", lic.UserID},
                                                { "SubscriptionType", lic.SubscriptionType.ToString()},
                                                { "Certification", lic.Certification},
                                                { "License_Key", lic.License_Key},
                                                { "SubscriptionEnd", lic.SubscriptionEnd.ToString("yyyy-MM-dd")},
                                                { "LicenseFlags", (int)lic.LicenseFlags},
                                                { "ServerAddOn", GetLegacyServerAddOn(lic.LicenseFlags)},
                                                { "Notes", lic.Notes},
                                                { "SearchString", lic.SearchString},
                                                { "LicenseStatus", LICENSE_STATUS.QTYUSED},
                                                { "Tag", lic.Tag},
                                                { "IsOffline", lic.IsOffline},
                                                { "PermissionsEnabled", ServerOptions.Instance.MainOption.PermissionsEnabled},
                                                { "DisablePasswordChanging", ServerOptions.Instance.MainOption.DisablePasswordChanging},
                                                { "TeamsAddonEnabled", lic.LicenseFlags.HasFlag(LICENSE_FLAGS.TEAMS_ADDON)},
                                                { "ServerOfflineOverride", ServerOptions.Instance.MainOption.ServerOfflineOverride},
                                                { "ClientsOfflineOverride", ServerOptions.Instance.MainOption.ClientsOfflineOverride}
                                            });
                                        Console.ForegroundColor = ConsoleColor.Red;
                                        Console2.WriteLine($"{GetIPPortData(args.Client.IpPort).Item1} Requsted a License, but NONE are Available License Currently", true);
                                        Console.ResetColor();
                                        PrintQuantityInfo();
                                        SendServerInfoToAll();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console2.WriteLine(ex.Message, true);
                    }

                }
                else if (strReceivedMessage == MESSAGE_TYPE.CLIENTCLOSED.ToString())
                {
                    try
                    {
                        // The client announces it is closing. The seat mapped to its IP is freed,
                        // the same way as for a dropped connection.
                        var clientCloseIP = GetIPPortData(args.Client.IpPort).Item1;
                        var clientId = GetClientIdFromIP(clientCloseIP);
                        bool isSuccess = ReleaseLicense(clientId);
                        if (isSuccess)
                        {
                            string message = "-------" + GetIPPortData(args.Client.IpPort).Item1 + " Release a License-------";
                            Console2.WriteLine(message, true);
                        }

                        PrintQuantityInfo();
                        SendServerInfoToAll();
                    }
                    catch (Exception ex)
                    {
                        Console2.WriteLine(ex.Message, true);
                    }
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_USER_LOGIN.ToString())
                {
                    // The remaining branches hand the whole event to a Handle method. Each of
                    // those replies itself through SendResponse or _Server.SendAsync, using the
                    // _LastGuid set above.
                    await HandleUserLogin(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_USER_LOGOUT.ToString())
                {
                    await HandleUserLogout(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.SESSION_RECONNECT.ToString())
                {
                    await HandleSessionReconnect(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_CHANGE_MY_PASSWORD.ToString())
                {
                    await HandleChangeMyPassword(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_CREATE_USER.ToString())
                {
                    await HandleCreateUser(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_UPDATE_USER.ToString())
                {
                    await HandleUpdateUser(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_DELETE_USER.ToString())
                {
                    await HandleDeleteUser(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_LIST_USERS.ToString())
                {
                    await HandleListUsers(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_CHANGE_USER_PASSWORD.ToString())
                {
                    await HandleChangeUserPassword(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_CREATE_TEAM.ToString())
                {
                    await HandleCreateTeam(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_UPDATE_TEAM.ToString())
                {
                    await HandleUpdateTeam(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_DELETE_TEAM.ToString())
                {
                    await HandleDeleteTeam(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_LIST_TEAMS.ToString())
                {
                    await HandleListTeams(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_GET_TEAM_MEMBERS.ToString())
                {
                    await HandleGetTeamMembers(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_ADD_USER_TO_TEAM.ToString())
                {
                    await HandleAddUserToTeam(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_REMOVE_USER_FROM_TEAM.ToString())
                {
                    await HandleRemoveUserFromTeam(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_TOGGLE_PERMISSIONS.ToString())
                {
                    await HandleTogglePermissions(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_TOGGLE_PASSWORD_CHANGING.ToString())
                {
                    await HandleTogglePasswordChanging(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_SET_SERVER_OFFLINE.ToString())
                {
                    await HandleSetServerOffline(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_SET_CLIENTS_OFFLINE.ToString())
                {
                    await HandleSetClientsOffline(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.GET_NEXT_PORT.ToString())
                {
                    await HandleGetNextPort(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_REGISTER_DATABASE.ToString())
                {
                    await HandleRegisterDatabase(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_UNREGISTER_DATABASE.ToString())
                {
                    await HandleUnregisterDatabase(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_LIST_SHARED_DATABASES.ToString())
                {
                    await HandleListSharedDatabases(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_UPDATE_DATABASE_IP.ToString())
                {
                    await HandleUpdateDatabaseIP(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_ASSIGN_TEAM_TO_DATABASE.ToString())
                {
                    await HandleAssignTeamToDatabase(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_REMOVE_TEAM_FROM_DATABASE.ToString())
                {
                    await HandleRemoveTeamFromDatabase(args);
                }
                else if (strReceivedMessage == MESSAGE_TYPE.REQUEST_LIST_DATABASE_TEAMS.ToString())
                {
                    await HandleListDatabaseTeams(args);
                }
            }
        }

        /// <summary>
        /// Checks the license against the license service and updates it when it was changed
        /// </summary>
        public (bool, int, string) CheckUpdateLicense(elvezo.License.License license)
        {
            // Posts the license id, serial and key as a form and acts on the "status" field of the
            // JSON answer. It returns (updated, status, message), where updated is true only when
            // the license file was rewritten: status 314 with a new key, or status 200 while
            // UserID was empty. Any other status, a non-success HTTP code or an exception returns
            // (false, 0, "Error Found. Please re-try.").
            string url = "https://licensing.example/trial-license/check";
            var postData = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("license_id", license.LicenseID),
                new KeyValuePair<string, string>("serial", license.DeviceSerial),
                new KeyValuePair<string, string>("license_key", license.License_Key)
            };

            try
            {
                // Blocks on .Result, so the calling thread waits for the whole round trip.
                // OnSyncLicense calls it from a background scheduler rather than from the message
                // handler.
                HttpClient client = new HttpClient(new HttpClientHandler());
                var response = client.PostAsync(url, new FormUrlEncodedContent(postData));
                // A non-success HTTP status throws here and is logged by the outer catches.
                response.Result.EnsureSuccessStatusCode();
                string content = response.Result.Content.ReadAsStringAsync().Result;
                try
                {
                    JObject json = JObject.Parse(content);
                    int status = (int)json.GetValue("status");
                    // Status 314: the answer carries a new key, user id and machine name. They are
                    // copied into the license object and written to its license file.
                    if (status == 314)
                    {
                        string newKey = (string)json.GetValue("result");
                        string userId = (string)json.GetValue("userid");
                        license.UserID = userId;
                        license.MachineName = (string)json.GetValue("machine_name");
                        license.License_Key = newKey;
                        license.WriteLicenseInfo(license.LicensePath, newKey);
                        return (true, status, "The current license was updated successfully.");
                    }

                    // Statuses 312 and 333 only return a message; the license object is left
                    // unchanged.
                    if (status == 312)
                    {
                        return (false, status, "The current license is not exist the License Database.");
                    }

                    // Status 200 means the key is current. The license is still rewritten once
                    // when UserID was empty, to store the returned user id and machine name, and
                    // only that case reports true.
                    if (status == 200)
                    {
                        if (string.IsNullOrEmpty(license.UserID))
                        {
                            string userId = (string)json.GetValue("userid");
                            license.UserID = userId;
                            license.MachineName = (string)json.GetValue("machine_name");
                            license.WriteLicenseInfo(license.LicensePath, license.License_Key);
                            return (true, status, "The current license is not updated.");
                        }

                        return (false, status, "The current license is not updated.");
                    }

                    if (status == 333)
                    {
                        return (false, status, "The current license was changed, but can NOT be updated.");
                    }
                }
                catch (Exception ex)
                {
                    Console2.WriteLine(ex.Message, true);
                }
            }
            catch (HttpRequestException ex)
            {
                Console2.WriteLine(ex.Message, true);
            }
            catch (Exception ex)
            {
                Console2.WriteLine(ex.Message, true);
            }

            // Reached after any logged exception and for any status other than the four handled
            // above.
            return (false, 0, "Error Found. Please re-try.");
        }

        /// <summary>
        /// Called when the license is changed by executing the license file to Sync
        /// </summary>
        private void OnSyncLicense()
        {
            // The work is queued on RxApp's task pool, so the message handler returns at once.
            // Exceptions inside are only logged, and no error reply is sent.
            RxApp.TaskpoolScheduler.Schedule(() =>
            {
                try
                {
                    var lic = LManager.Instance.ActivatedLicense;
                    // LAN licenses are rescanned, refreshed in LManager and then checked online.
                    // Cloud and child-cloud licenses are rescanned and refreshed without the
                    // online check. Any other license type does nothing.
                    if (lic is LANLicense)
                    {
                        (lic as LANLicense).Scan();
                        LManager.Instance.RefreshLicense();
                        //Send "Info Updated" message to Server Info window and "Licensed" message to Client until next Client info-request
                        var (result, _, msg) = CheckUpdateLicense(lic);
                        // The admin gets status 1 with a fixed success text when
                        // CheckUpdateLicense rewrote the license, and status 0 with its reason
                        // otherwise.
                        SendMsgToAdmin(MESSAGE_TYPE.RESPONSE_LICENSE_SYNC.ToString(), new Dictionary<string, object> {
                                 { "status", result == true ? 1 : 0},
                                 { "message", result == true ? "License synced successfully!":msg}});

                    }
                    else if (lic is CloudLicense or ChildCloudLicense)
                    {
                        if (lic is CloudLicense)
                        {
                            (lic as CloudLicense).Scan();
                        }
                        else if (lic is ChildCloudLicense)
                        {
                            (lic as ChildCloudLicense).Scan();
                        }
                        // Cloud syncs send only a completion message, with no status field.
                        LManager.Instance.RefreshLicense();
                        //Send "Info Updated" message to Server Info window until next Client info-request
                        SendMsgToAdmin(MESSAGE_TYPE.RESPONSE_LICENSE_SYNC.ToString(), new Dictionary<string, object> {
                                 { "message", "Completed the License Syncing!" }});
                    }
                }
                catch (Exception ex)
                {
                    Console2.WriteLine(ex.Message, true);
                }
            });
        }

        /// <summary>
        /// Console notice for the server's start event; ServerStopped below does the same for the
        /// stop event.
        /// </summary>
        private void ServerStarted(object sender, EventArgs args)
        {
            Console2.WriteLine("Server started", true);
        }

        private void ServerStopped(object sender, EventArgs args)
        {
            Console2.WriteLine("Server stopped", true);
        }

        /// <summary>
        /// Answers synchronous requests with a fixed "IsOnline": "Okay" reply and does not read the
        /// request's contents. The work runs on the thread pool through Task.Run, and null is
        /// returned only after the catch has logged an exception.
        /// </summary>
        private async Task<SyncResponse> SyncRequestReceived(SyncRequest req)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Set inside the Task.Run flow, so it does not change _LastGuid for other
                    // message flows.
                    _LastGuid = req.Client.Guid;
                    Console2.WriteLine("Synchronous request received from " + req.Client + ": ", true);

                    var md = new Dictionary<string, object>();
                    md.Add("IsOnline", "Okay");
                    return new SyncResponse(req, md, "Here is your response!");
                }
                catch (Exception ex)
                {
                    Console2.WriteLine(ex.Message, true);
                }
                return null;
            });
        }

        /// <summary>
        /// Filters the TCP library's log callback. Only Debug messages are printed, with the
        /// severity name padded to 9 characters; every other severity is dropped.
        /// </summary>
        private void Logger(Severity sev, string msg)
        {
            if (sev == Severity.Debug)
            {
                Console2.WriteLine("[" + sev.ToString().PadRight(9) + "] " + msg, true);
            }
        }

        // Check if the LicenseServer is already running
        public bool IsPortInUse(int port)
        {
            // Returns true when any active TCP listener on any local address uses port. Another
            // program on the same port therefore also counts as a running server.
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // Active TCP listeners
            IPEndPoint[] listeners = properties.GetActiveTcpListeners();

            foreach (IPEndPoint endpoint in listeners)
            {
                if (endpoint.Port == port)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the server until stoppingToken is cancelled. The order matters: refuse to start if
        /// the port is taken, build and configure the TCP server, open the database, load the
        /// persisted tables, start listening, clear leftover seats, start the health timer, then
        /// poll for cancellation. The finally block saves state and shuts everything down.
        /// </summary>
        public async Task RunServer(CancellationToken stoppingToken)
        {
            // Listens on every IPv4 interface. _Ssl is set to false here, so the plain constructor
            // below is the one taken.
            _ServerIp = "0.0.0.0";
            _ServerPort = ServerOptions.Instance.MainOption.ServerPort;
            _Ssl = false;

            // Returns before the try blocks, so the finally block below does not run and no state
            // is loaded, saved or cleared.
            if (IsPortInUse(_ServerPort))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("The License Server is already running as a Service.");
                Console.WriteLine("Stop the service version first and then try and launch this console application again after.");
                Console.WriteLine("Press Ctrl+C to shut down this app.");
                Console.ResetColor();
                return;
            }

            try
            {
                if (!_Ssl)
                {
                    _Server = new BHTcpServer(_ServerIp, _ServerPort);
                }
                else
                {
                    _CertFile = "test.pfx";
                    _CertPass = "password";
                    _AcceptInvalidCerts = true;
                    _MutualAuth = false;
                    _Server = new BHTcpServer(_ServerIp, _ServerPort, _CertFile, _CertPass, TlsVersion.Tls12);
                    _Server.Settings.AcceptInvalidCertificates = _AcceptInvalidCerts;
                    _Server.Settings.MutuallyAuthenticate = _MutualAuth;
                }

                // Handlers are attached before Start, so events from the first connections are not
                // missed.
                _Server.Events.ClientConnected += ClientConnected;
                _Server.Events.ClientDisconnected += ClientDisconnected;
                _Server.Events.MessageReceived += MessageReceived;
                _Server.Events.ServerStarted += ServerStarted;
                _Server.Events.ServerStopped += ServerStopped;
                _Server.Events.ExceptionEncountered += ExceptionEncountered;


                // Synchronous requests are answered by SyncRequestReceived.
                _Server.Callbacks.SyncRequestReceivedAsync = SyncRequestReceived;
                _Server.Settings.IdleClientTimeoutSeconds = 0;

                _Server.Settings.Logger = Logger;
                _Server.Settings.DebugMessages = _DebugMessages;
                // NoDelay turns off Nagle batching, so the small text messages used here go out at
                // once.
                _Server.Settings.NoDelay = true;
                // TCP keepalives probe quiet connections, so a peer that vanished without closing
                // can be detected and ClientDisconnected can free its seat. The three-minute
                // heartbeat rule in CheckClientHealth covers the cases the keepalives do not
                // catch.
                _Server.Keepalive.EnableTcpKeepAlives = true;
                _Server.Keepalive.TcpKeepAliveInterval = 3;
                _Server.Keepalive.TcpKeepAliveTime = 10;
                _Server.Keepalive.TcpKeepAliveRetryCount = 3;

            }
            catch (Exception ex)
            {
                Console2.WriteLine(ex.ToString(), true);
                return;
            }

            try
            {
                // Initialize permission system
                InitializePermissionSystem();

                // Both loaders need _userDb, which is why InitializePermissionSystem runs first.
                // If that failed, they do nothing.
                LoadInfos();
                LoadClientIPTable();
                // Listening starts only after the tables are loaded, so the first CLIENTINFO
                // already sees the stored id-to-IP mappings.
                _Server.Start();
                Console2.Server = _Server;
                // The license is refreshed before leftover seats are cleared and before the first
                // quantity report is printed.
                LManager.Instance.RefreshLicense();

                // Clear stale active clients from previous session
                if (_activeClients.Count > 0)
                {
                    // Seats loaded from the previous run belong to connections that no longer
                    // exist. They are dropped in memory, in the database and in LManager's count,
                    // and clients must ask again with CLIENTINFO.
                    Console2.WriteLine($"Clearing {_activeClients.Count} stale active client(s) from previous session...", true);
                    _activeClients.Clear();
                    _userDb?.ClearAllActiveClients();
                    LManager.Instance.ActivatedQuantity = 0;
                }

                // The first run is immediate (TimeSpan.Zero), and then it repeats every minute;
                // see CheckClientHealth.
                _pingTimer = new Timer(CheckClientHealth, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));

                PrintQuantityInfo();

                // Checks the token every 500 ms; the method stays in this loop for the server's
                // lifetime.
                while (true)
                {
                    await Task.Delay(500);
                    if (stoppingToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine("Exception: " + ex.ToString(), true);
            }
            finally
            {
                // Saved before the clear below, so the database keeps the last seats; the next
                // RunServer clears them again after loading.
                SaveInfos();
                SaveClientIPTable();
                // Cleared after saving, so the in-memory seats do not outlive the run.
                _activeClients.Clear();
                // The timer is stopped before the server, so no health check starts against a
                // stopped server.
                _pingTimer?.Dispose();
                _Server?.Stop();
                _Server?.Dispose();
                // LManager is told the server ended only after the TCP server has been stopped and
                // disposed.
                LManager.Instance.Ended();
            }
        }

        // Initialize user permission system
        public void InitializePermissionSystem()
        {
            try
            {
                // The database file LLS.db sits in the local documents folder, next to the legacy
                // JSON files. If the constructor throws, _userDb stays null; if Initialize or
                // CreateDefaultAdminIfNeeded throws, _userDb is already assigned. In both cases
                // the error is only printed and RunServer carries on.
                string dbPath = Path.Combine(ServerUtils.GetLocalDocumentsFolder(), "LLS.db");
                _userDb = new LicenseServerDb(dbPath);
                _userDb.Initialize();
                _userDb.CreateDefaultAdminIfNeeded();
                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine("Permission system initialized: " + dbPath, true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console2.WriteLine("Failed to initialize permission system: " + ex.Message, true);
                Console.ResetColor();
            }
        }

        // Check if current license has Teams Plugin enabled
        private bool IsTeamsAddonEnabled()
        {
            // Teams features depend only on the TEAMS_ADDON flag of the loaded license; no license
            // means false.
            var lic = LManager.Instance.ActivatedLicense;
            if (lic == null) return false;
            return lic.LicenseFlags.HasFlag(LICENSE_FLAGS.TEAMS_ADDON);
        }

        // Send response indicating teams addon is required
        private async Task SendTeamsAddonRequiredResponse(MESSAGE_TYPE responseType)
        {
            // Status 403 with a fixed message, sent to _LastGuid like every SendResponse call.
            await SendResponse(responseType, 403, "Teams Addon required");
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console2.WriteLine("Teams Addon required - request denied", true);
            Console.ResetColor();
        }

        // Handle user login request
        private async Task HandleUserLogin(MessageReceivedEventArgs args)
        {
            // Logs a user in. It requires the teams addon, a username and password, an active user
            // and a password that matches the stored hash. It then creates a session and returns
            // its token with the user's level and team names. Unknown, inactive and wrong-password
            // cases all get the same 401 text; only the console log tells them apart.
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_USER_LOGIN);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_USER_LOGIN, 400, "Missing metadata");
                    return;
                }

                string username = metadata["Username"]?.ToString();
                string password = metadata["Password"]?.ToString();
                // The client id is taken from "ClientId" when that key exists, otherwise from
                // "MACAddress". These match the two id styles MigrateClientIdIfNeeded tells apart.
                string clientId = metadata.ContainsKey("ClientId") ? metadata["ClientId"]?.ToString() : metadata["MACAddress"]?.ToString();
                string ipAddress = metadata["IPAddress"]?.ToString();
                // True only when the key exists and its value parses as true. The flag is only
                // echoed back in the reply.
                bool isAutoLogin = metadata.ContainsKey("IsAutoLogin") && bool.TryParse(metadata["IsAutoLogin"]?.ToString(), out bool autoLogin) && autoLogin;

                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_USER_LOGIN, 400, "Missing username or password");
                    return;
                }

                var user = _userDb.GetUserByUsername(username);
                // Inactive users are refused with the same answer as unknown ones, before any
                // password check.
                if (user == null || !user.IsActive)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_USER_LOGIN, 401, "Invalid username or password");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine("Failed login attempt for user: " + username, true);
                    Console.ResetColor();
                    return;
                }

                // The password is checked against the stored hash through PasswordHelper.
                if (!PasswordHelper.VerifyPassword(password, user.PasswordHash))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_USER_LOGIN, 401, "Invalid username or password");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine("Failed login attempt for user: " + username + " (wrong password)", true);
                    Console.ResetColor();
                    return;
                }

                // Create session
                var session = new UserSession
                {
                    UserId = user.Id,
                    SessionToken = PasswordHelper.GenerateSessionToken(),
                    ClientId = clientId,
                    IPAddress = ipAddress
                };
                // The session is stored before the reply, so the token the client receives is
                // already valid for HandleSessionReconnect and for ValidateAdminSession.
                _userDb.CreateSession(session);
                _userDb.UpdateLastLogin(user.Id);

                var teams = _userDb.GetUserTeams(user.Id);
                // Teams are sent as one comma-separated string; a user in teams A and B gets "A,
                // B", and a user in no team gets an empty string.
                await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_USER_LOGIN.ToString(), new Dictionary<string, object>
                {
                    { "Status", 200 },
                    { "Message", "Login successful" },
                    { "SessionToken", session.SessionToken },
                    { "UserId", user.Id },
                    { "Username", user.Username },
                    { "Email", user.Email ?? "" },
                    { "PermissionLevel", user.PermissionLevel },
                    { "Teams", string.Join(", ", teams.Select(t => t.TeamName)) },
                    { "IsAutoLogin", isAutoLogin }
                });

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"User logged in: {username} (Permission: {user.PermissionLevel})", true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleUserLogin error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_USER_LOGIN, 500, "Server error: " + ex.Message);
            }
        }

        // Handle user logout request
        private async Task HandleUserLogout(MessageReceivedEventArgs args)
        {
            // Ends one session, identified by its token. There is no addon check and no admin
            // check. The reply is 200 once InvalidateSession returns without throwing.
            try
            {
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_USER_LOGOUT, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_USER_LOGOUT, 400, "Missing session token");
                    return;
                }

                _userDb.InvalidateSession(sessionToken);
                await SendResponse(MESSAGE_TYPE.RESPONSE_USER_LOGOUT, 200, "Logout successful");

                Console.ForegroundColor = ConsoleColor.White;
                Console2.WriteLine($"User logged out", true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleUserLogout error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_USER_LOGOUT, 500, "Server error: " + ex.Message);
            }
        }

        // Handle session reconnect
        private async Task HandleSessionReconnect(MessageReceivedEventArgs args)
        {
            // Restores a client's login from a saved token without a password. The session must
            // exist and be active, and its user must still be active; otherwise the reply is 401.
            // No addon check is made here.
            try
            {
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.SESSION_RECONNECT_R, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.SESSION_RECONNECT_R, 400, "Missing session token");
                    return;
                }

                var session = _userDb.GetSessionByToken(sessionToken);
                if (session == null || !session.IsActive)
                {
                    await SendResponse(MESSAGE_TYPE.SESSION_RECONNECT_R, 401, "Invalid or expired session");
                    return;
                }

                // Activity is recorded before the user check. If the user is gone or inactive, the
                // session is then invalidated, so the token stops working.
                _userDb.UpdateSessionActivity(sessionToken);
                var user = _userDb.GetUserById(session.UserId);
                if (user == null || !user.IsActive)
                {
                    _userDb.InvalidateSession(sessionToken);
                    await SendResponse(MESSAGE_TYPE.SESSION_RECONNECT_R, 401, "User no longer active");
                    return;
                }

                var teams = _userDb.GetUserTeams(user.Id);
                await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.SESSION_RECONNECT_R.ToString(), new Dictionary<string, object>
                {
                    { "Status", 200 },
                    { "Message", "Session reconnected" },
                    { "UserId", user.Id },
                    { "Username", user.Username },
                    { "Email", user.Email ?? "" },
                    { "PermissionLevel", user.PermissionLevel },
                    { "Teams", string.Join(", ", teams.Select(t => t.TeamName)) }
                });

                Console.ForegroundColor = ConsoleColor.Cyan;
                Console2.WriteLine("Session reconnected: " + user.Username, true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleSessionReconnect error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.SESSION_RECONNECT_R, 500, "Server error: " + ex.Message);
            }
        }

        // Handle user changing their own password (verifies current password)
        private async Task HandleChangeMyPassword(MessageReceivedEventArgs args)
        {
            // Lets a logged-in user change their own password. The token identifies the user, and
            // the current password must verify against the stored hash; the reply is 401 for a bad
            // session or user and 403 for a wrong current password. Unlike
            // HandleChangeUserPassword, it does not call InvalidateAllUserSessions.
            try
            {
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_MY_PASSWORD, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                string currentPassword = metadata["CurrentPassword"]?.ToString();
                string newPassword = metadata["NewPassword"]?.ToString();

                if (string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_MY_PASSWORD, 400, "Missing session token");
                    return;
                }

                if (string.IsNullOrEmpty(currentPassword) || string.IsNullOrEmpty(newPassword))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_MY_PASSWORD, 400, "Current password and new password are required");
                    return;
                }

                var session = _userDb.GetSessionByToken(sessionToken);
                if (session == null || !session.IsActive)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_MY_PASSWORD, 401, "Invalid or expired session");
                    return;
                }

                var user = _userDb.GetUserById(session.UserId);
                if (user == null || !user.IsActive)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_MY_PASSWORD, 401, "User not found or inactive");
                    return;
                }

                // Verify current password
                if (!PasswordHelper.VerifyPassword(currentPassword, user.PasswordHash))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_MY_PASSWORD, 403, "Current password is incorrect");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine("Failed password change attempt for user: " + user.Username, true);
                    Console.ResetColor();
                    return;
                }

                // The value passed to the database is the hash from PasswordHelper, not the sent
                // text.
                var hashedPassword = PasswordHelper.HashPassword(newPassword);
                _userDb.UpdateUserPassword(user.Id, hashedPassword);

                await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_MY_PASSWORD, 200, "Password changed successfully");
                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine("Password changed for user: " + user.Username, true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleChangeMyPassword error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_MY_PASSWORD, 500, "Server error: " + ex.Message);
            }
        }

        // Handle create user request (admin only)
        private async Task HandleCreateUser(MessageReceivedEventArgs args)
        {
            // Admin-only creation of a user. The order is: addon check, metadata, admin session,
            // then the fields; an existing username gives 409. New users get CanImport true and
            // may be added to the teams listed in "TeamIds".
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_CREATE_USER);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_USER, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                // ValidateAdminSession accepts any token, or none, while permissions are off.
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_USER, 403, "Permission denied - Admin only");
                    return;
                }

                string username = metadata["Username"]?.ToString();
                string password = metadata["Password"]?.ToString();
                string email = metadata["Email"]?.ToString();
                // PermissionLevel must be an integer string; a parse failure ends in the 500
                // reply. HandleListUsers names levels 0 to 3 Reader, Editor, Curator and Admin.
                int permissionLevel = int.Parse(metadata["PermissionLevel"].ToString());

                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_USER, 400, "Username and password required");
                    return;
                }

                // Check if username already exists
                var existing = _userDb.GetUserByUsername(username);
                // The name check runs before the password is hashed, so a duplicate name costs no
                // hashing.
                if (existing != null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_USER, 409, "Username already exists");
                    return;
                }

                var hashedPassword = PasswordHelper.HashPassword(password);
                var newUser = new User
                {
                    Username = username,
                    PasswordHash = hashedPassword,
                    Email = email,
                    PermissionLevel = permissionLevel,
                    CanImport = true
                };

                // The new id is needed for the team links below and is returned to the caller as
                // "UserId".
                long userId = _userDb.CreateUser(newUser);

                // Add to teams if specified
                if (metadata.ContainsKey("TeamIds"))
                {
                    string teamIdsJson = metadata["TeamIds"]?.ToString();
                    if (!string.IsNullOrEmpty(teamIdsJson))
                    {
                        // "TeamIds" holds a JSON array as a string; "[1,4]" adds the user to teams
                        // 1 and 4. The team ids are passed to AddUserToTeam as they are.
                        var teamIds = Newtonsoft.Json.JsonConvert.DeserializeObject<List<long>>(teamIdsJson);
                        foreach (var teamId in teamIds)
                        {
                            _userDb.AddUserToTeam(userId, teamId);
                        }
                    }
                }

                await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_USER, 200, "User created successfully",
                    new Dictionary<string, object> { { "UserId", userId } });

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"User created: {username} (Permission: {permissionLevel})", true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleCreateUser error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_USER, 500, "Server error: " + ex.Message);
            }
        }

        // Handle update user request (admin only)
        private async Task HandleUpdateUser(MessageReceivedEventArgs args)
        {
            // Admin-only edit of a user's name, email and permission level. An admin cannot lower
            // their own level below 3, and a new username must not belong to another user, which
            // gives 409.
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_UPDATE_USER);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_USER, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_USER, 403, "Permission denied - Admin only");
                    return;
                }

                // UserId must be a number; a parse failure gives 500 before any lookup.
                long userId = long.Parse(metadata["UserId"].ToString());
                // A missing, empty or whitespace-only username leaves the name unchanged.
                string newUsername = metadata.ContainsKey("Username") ? metadata["Username"]?.ToString() : null;
                string email = metadata["Email"]?.ToString();
                int permissionLevel = int.Parse(metadata["PermissionLevel"].ToString());

                var user = _userDb.GetUserById(userId);
                if (user == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_USER, 404, "User not found");
                    return;
                }

                // Prevent admin from lowering their own permission level (removing their own admin rights)
                var session = _userDb.GetSessionByToken(sessionToken);
                // Compares the acting session's user with the target user. Example: admin id 7
                // sending UserId 7 with level 2 gets 403, while the same request with level 3
                // passes.
                if (session != null && session.UserId == userId && permissionLevel < 3)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_USER, 403, "Cannot demote your own admin account");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine("User " + user.Username + " attempted to demote their own admin account", true);
                    Console.ResetColor();
                    return;
                }

                // Check for username conflict if username is being changed
                if (!string.IsNullOrWhiteSpace(newUsername) && newUsername != user.Username)
                {
                    var existingUser = _userDb.GetUserByUsername(newUsername);
                    if (existingUser != null)
                    {
                        await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_USER, 409, "Username '" + newUsername + "' already exists");
                        return;
                    }
                    // The new name is applied only after the conflict check has found no other
                    // user with it.
                    user.Username = newUsername;
                }

                // Email is overwritten with the sent value on every update, even when that value
                // is null.
                user.Email = email;
                user.PermissionLevel = permissionLevel;
                _userDb.UpdateUser(user);

                await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_USER, 200, "User updated successfully");
                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine("User updated: " + user.Username, true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleUpdateUser error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_USER, 500, "Server error: " + ex.Message);
            }
        }

        // Handle delete user request (admin only)
        private async Task HandleDeleteUser(MessageReceivedEventArgs args)
        {
            // Admin-only deletion of a user. The acting admin cannot delete their own account;
            // that case gets 400.
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_DELETE_USER);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_USER, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_USER, 403, "Permission denied - Admin only");
                    return;
                }

                long userId = long.Parse(metadata["UserId"].ToString());
                var user = _userDb.GetUserById(userId);
                if (user == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_USER, 404, "User not found");
                    return;
                }

                // Prevent admin from deleting their own account
                var session = _userDb.GetSessionByToken(sessionToken);
                if (session != null && session.UserId == userId)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_USER, 400, "Cannot delete your own account");
                    return;
                }

                // The name is kept before deletion so the log line can still show it.
                string deletedUsername = user.Username;
                _userDb.DeleteUser(userId);

                await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_USER, 200, "User deleted successfully");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console2.WriteLine("User deleted: " + deletedUsername, true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleDeleteUser error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_USER, 500, "Server error: " + ex.Message);
            }
        }

        // Handle list users request (admin only)
        private async Task HandleListUsers(MessageReceivedEventArgs args)
        {
            // Admin-only list of all users with their team names. The list is sent as one JSON
            // string under "Users".
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_LIST_USERS);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_USERS, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_USERS, 403, "Permission denied - Admin only");
                    return;
                }

                // Team names are looked up once per user inside the loop below.
                var users = _userDb.GetAllUsers();
                var userList = new List<Dictionary<string, object>>();

                foreach (var u in users)
                {
                    var teams = _userDb.GetUserTeams(u.Id);
                    string teamNames = string.Join(", ", teams.Select(t => t.TeamName));

                    string permission;
                    // Levels outside 0 to 3 are shown as "Unknown"; the raw number is sent as
                    // well.
                    switch (u.PermissionLevel)
                    {
                        case 0: permission = "Reader"; break;
                        case 1: permission = "Editor"; break;
                        case 2: permission = "Curator"; break;
                        case 3: permission = "Admin"; break;
                        default: permission = "Unknown"; break;
                    }

                    userList.Add(new Dictionary<string, object>
                    {
                        { "UserId", u.Id },
                        { "Username", u.Username },
                        { "Email", u.Email ?? "" },
                        { "Permission", permission },
                        { "PermissionLevel", u.PermissionLevel },
                        { "Teams", teamNames }
                    });
                }

                // Sent directly instead of through SendResponse, but with the same Status and
                // Message keys.
                await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.RESPONSE_LIST_USERS.ToString(), new Dictionary<string, object>
                {
                    { "Status", 200 },
                    { "Message", "Users retrieved successfully" },
                    { "Users", Newtonsoft.Json.JsonConvert.SerializeObject(userList) }
                });
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleListUsers error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_USERS, 500, "Server error: " + ex.Message);
            }
        }

        // Handle change password request (admin only)
        private async Task HandleChangeUserPassword(MessageReceivedEventArgs args)
        {
            // An admin sets another user's password without knowing the old one; no addon check is
            // made here. After the change, all of that user's sessions are invalidated, so they
            // must log in again.
            try
            {
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_USER_PASSWORD, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_USER_PASSWORD, 403, "Permission denied - Admin only");
                    return;
                }

                long userId = long.Parse(metadata["UserId"].ToString());
                string newPassword = metadata["NewPassword"]?.ToString();

                if (string.IsNullOrEmpty(newPassword))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_USER_PASSWORD, 400, "New password required");
                    return;
                }

                var user = _userDb.GetUserById(userId);
                if (user == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_USER_PASSWORD, 404, "User not found");
                    return;
                }

                var hashedPassword = PasswordHelper.HashPassword(newPassword);
                _userDb.UpdateUserPassword(userId, hashedPassword);
                // Runs after the new hash is stored, so no old token outlives the change.
                _userDb.InvalidateAllUserSessions(userId);

                await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_USER_PASSWORD, 200, "Password changed successfully");
                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine("Password changed for user: " + user.Username, true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleChangeUserPassword error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_CHANGE_USER_PASSWORD, 500, "Server error: " + ex.Message);
            }
        }

        // Handle list teams request (requires Teams Plugin)
        private async Task HandleListTeams(MessageReceivedEventArgs args)
        {
            // Lists every team with its member count. It needs the addon but no session, so any
            // connected client may call it.
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_LIST_TEAMS);
                    return;
                }


                var teams = _userDb.GetAllTeams();
                var teamList = new List<object>();

                foreach (var t in teams)
                {
                    int memberCount = _userDb.GetTeamMemberCount(t.Id);
                    // CreatedDate is formatted as "yyyy-MM-dd HH:mm:ss"; the whole list is then
                    // sent as one JSON string under "Teams".
                    teamList.Add(new
                    {
                        Id = t.Id,
                        Name = t.TeamName,
                        DefaultPermission = t.DefaultPermissionLevel,
                        MemberCount = memberCount,
                        CreatedDate = t.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }

                string teamsJson = Newtonsoft.Json.JsonConvert.SerializeObject(teamList);

                await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_TEAMS, 200, "Success", new Dictionary<string, object>
                {
                    { "Teams", teamsJson }
                });
                Console2.WriteLine($"Sent {teamList.Count} teams to client", true);
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleListTeams error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_TEAMS, 500, "Server error: " + ex.Message);
            }
        }

        // Handle get team members request (requires Teams Plugin): the members' user names
        private async Task HandleGetTeamMembers(MessageReceivedEventArgs args)
        {
            // Returns the usernames of one team as a JSON array string; "TeamId" must be present
            // and numeric. No session is checked.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_GET_TEAM_MEMBERS);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null || !metadata.ContainsKey("TeamId"))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_GET_TEAM_MEMBERS, 400, "Missing team id");
                    return;
                }

                long teamId = long.Parse(metadata["TeamId"].ToString());
                var members = _userDb.GetTeamMembers(teamId).Select(u => u.Username).ToList();
                await SendResponse(MESSAGE_TYPE.RESPONSE_GET_TEAM_MEMBERS, 200, "Success", new Dictionary<string, object>
                {
                    { "Members", Newtonsoft.Json.JsonConvert.SerializeObject(members) }
                });
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleGetTeamMembers error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_GET_TEAM_MEMBERS, 500, "Server error: " + ex.Message);
            }
        }

        // Handle create team request (admin only)
        private async Task HandleCreateTeam(MessageReceivedEventArgs args)
        {
            // Admin-only creation of a team. The name must be non-empty and unused, otherwise 400
            // or 409. New teams get DefaultCanImport true and the given default level.
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_CREATE_TEAM);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_TEAM, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_TEAM, 403, "Permission denied - Admin only");
                    return;
                }

                string teamName = metadata["TeamName"]?.ToString();
                // Parsed before the name check, so a bad level gives 500 even when the name is
                // missing as well.
                int defaultPermissionLevel = int.Parse(metadata["DefaultPermissionLevel"].ToString());

                if (string.IsNullOrEmpty(teamName))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_TEAM, 400, "Team name required");
                    return;
                }

                // A team with the same name gives 409.
                var existing = _userDb.GetTeamByName(teamName);
                if (existing != null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_TEAM, 409, "Team already exists");
                    return;
                }

                var newTeam = new Team
                {
                    TeamName = teamName,
                    DefaultPermissionLevel = defaultPermissionLevel,
                    DefaultCanImport = true
                };

                // The new id is returned to the caller as "TeamId".
                long teamId = _userDb.CreateTeam(newTeam);

                await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_TEAM, 200, "Team created successfully",
                    new Dictionary<string, object> { { "TeamId", teamId } });

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine("Team created: " + teamName, true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleCreateTeam error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_CREATE_TEAM, 500, "Server error: " + ex.Message);
            }
        }

        // Handle update team request (admin only)
        private async Task HandleUpdateTeam(MessageReceivedEventArgs args)
        {
            // Admin-only rename of a team. DefaultPermissionLevel changes only when that key is
            // sent.
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_UPDATE_TEAM);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_TEAM, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_TEAM, 403, "Permission denied - Admin only");
                    return;
                }

                long teamId = long.Parse(metadata["TeamId"].ToString());
                string teamName = metadata["TeamName"]?.ToString();

                if (string.IsNullOrEmpty(teamName))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_TEAM, 400, "Team name required");
                    return;
                }

                var team = _userDb.GetTeamById(teamId);
                if (team == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_TEAM, 404, "Team not found");
                    return;
                }

                team.TeamName = teamName;
                // Without the key, the team keeps its current default level.
                if (metadata.ContainsKey("DefaultPermissionLevel"))
                {
                    team.DefaultPermissionLevel = int.Parse(metadata["DefaultPermissionLevel"].ToString());
                }

                _userDb.UpdateTeam(team);

                await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_TEAM, 200, "Team updated successfully");
                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine("Team updated: " + teamName, true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleUpdateTeam error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_UPDATE_TEAM, 500, "Server error: " + ex.Message);
            }
        }

        // Handle delete team request (admin only)
        private async Task HandleDeleteTeam(MessageReceivedEventArgs args)
        {
            // Admin-only deletion of a team; an unknown id gets 404.
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_DELETE_TEAM);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_TEAM, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_TEAM, 403, "Permission denied - Admin only");
                    return;
                }

                long teamId = long.Parse(metadata["TeamId"].ToString());
                var team = _userDb.GetTeamById(teamId);
                if (team == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_TEAM, 404, "Team not found");
                    return;
                }

                // The name is kept before deletion for the log line.
                string teamName = team.TeamName;
                _userDb.DeleteTeam(teamId);

                await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_TEAM, 200, "Team deleted successfully");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console2.WriteLine("Team deleted: " + teamName, true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleDeleteTeam error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_DELETE_TEAM, 500, "Server error: " + ex.Message);
            }
        }

        // Handle toggle permissions request (requires Teams Plugin)
        private async Task HandleTogglePermissions(MessageReceivedEventArgs args)
        {
            // Switches the user-permission system on or off. Turning it off while it is on needs
            // an admin session; turning it on, or sending the current state, needs none. While
            // permissions are off, ValidateAdminSession lets every request through, so this flag
            // governs all admin-only handlers.
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_TOGGLE_PERMISSIONS);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_TOGGLE_PERMISSIONS, 400, "Missing metadata");
                    return;
                }

                // Example: with permissions on, "Enabled" = "false" triggers the admin check; with
                // permissions off, "Enabled" = "true" is saved without a token. A non-boolean
                // value throws and gives 500.
                bool enabled = bool.Parse(metadata["Enabled"].ToString());

                // Check admin permission only when turning permissions OFF (while they are enabled)
                if (ServerOptions.Instance.MainOption.PermissionsEnabled && !enabled)
                {
                    // Turning permissions OFF requires admin authentication
                    string sessionToken = metadata["SessionToken"]?.ToString();
                    if (!await ValidateAdminSession(sessionToken))
                    {
                        await SendResponse(MESSAGE_TYPE.RESPONSE_TOGGLE_PERMISSIONS, 403, "Permission denied - Admin only");
                        return;
                    }
                }

                // The flag is stored in ServerOptions and saved through SaveMainOption, and the
                // CLIENTINFO reply passes it on to clients.
                ServerOptions.Instance.MainOption.PermissionsEnabled = enabled;
                ServerOptions.Instance.SaveMainOption();

                await SendResponse(MESSAGE_TYPE.RESPONSE_TOGGLE_PERMISSIONS, 200,
                    enabled ? "User permissions enabled" : "User permissions disabled",
                    new Dictionary<string, object> { { "PermissionsEnabled", enabled } });

                Console.ForegroundColor = enabled ? ConsoleColor.Green : ConsoleColor.Yellow;
                Console2.WriteLine($"Permission system {(enabled ? "ENABLED" : "DISABLED")}", true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleTogglePermissions error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_TOGGLE_PERMISSIONS, 500, "Server error: " + ex.Message);
            }
        }

        // Handle toggle password changing request (requires Teams Plugin)
        private async Task HandleTogglePasswordChanging(MessageReceivedEventArgs args)
        {
            // Admin-only switch for DisablePasswordChanging. The stored value is passed to clients
            // in the CLIENTINFO reply.
            try
            {
                // Check if teams addon is enabled
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_TOGGLE_PASSWORD_CHANGING);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_TOGGLE_PASSWORD_CHANGING, 400, "Missing metadata");
                    return;
                }

                // This requires admin authentication to perform
                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_TOGGLE_PASSWORD_CHANGING, 403, "Permission denied - Admin only");
                    return;
                }

                // A "Disabled" value of true stores true, and the reply text says changing is
                // disabled for non-Admin users; a non-boolean value throws and gives 500.
                bool disabled = bool.Parse(metadata["Disabled"].ToString());
                ServerOptions.Instance.MainOption.DisablePasswordChanging = disabled;
                ServerOptions.Instance.SaveMainOption();

                await SendResponse(MESSAGE_TYPE.RESPONSE_TOGGLE_PASSWORD_CHANGING, 200,
                    disabled ? "Password changing disabled for non-Admin users" : "Password changing enabled for all users",
                    new Dictionary<string, object> { { "DisablePasswordChanging", disabled } });

                Console.ForegroundColor = disabled ? ConsoleColor.Yellow : ConsoleColor.Green;
                Console2.WriteLine($"Password changing for non-Admin users {(disabled ? "DISABLED" : "ENABLED")}", true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleTogglePasswordChanging error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_TOGGLE_PASSWORD_CHANGING, 500, "Server error: " + ex.Message);
            }
        }

        // Handle set server offline request (requires Teams Plugin)
        private async Task HandleSetServerOffline(MessageReceivedEventArgs args)
        {
            // Accepts only an "Offline" value of false, which clears ServerOfflineOverride and
            // saves it; true is refused with 403. The admin session is checked before the value is
            // read.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_SET_SERVER_OFFLINE);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_SET_SERVER_OFFLINE, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_SET_SERVER_OFFLINE, 403, "Permission denied - Admin only");
                    return;
                }

                // Clients can only reset the override to false (enable internet checks).
                // They cannot set it to true — that requires a license flag only ElveZo Support can grant.
                bool offline = bool.Parse(metadata["Offline"].ToString());
                if (offline)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_SET_SERVER_OFFLINE, 403, "Cannot enable server offline mode. This can only be enabled in the license by ElveZo Support.");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine($"Blocked attempt to enable server offline mode via client", true);
                    Console.ResetColor();
                    return;
                }

                // Only false is ever written here, because true returned above.
                ServerOptions.Instance.MainOption.ServerOfflineOverride = false;
                ServerOptions.Instance.SaveMainOption();

                await SendResponse(MESSAGE_TYPE.RESPONSE_SET_SERVER_OFFLINE, 200,
                    "Server internet checks enabled (overriding license setting)",
                    new Dictionary<string, object> { { "ServerOfflineOverride", false } });

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"Server offline override set to FALSE (internet checks enabled)", true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleSetServerOffline error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_SET_SERVER_OFFLINE, 500, "Server error: " + ex.Message);
            }
        }

        // Handle set clients offline request (requires Teams Plugin)
        private async Task HandleSetClientsOffline(MessageReceivedEventArgs args)
        {
            // Admin-only: sets ClientsOfflineOverride to the sent value, true or false, and saves
            // it. CLIENTINFO replies pass it on to clients.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_SET_CLIENTS_OFFLINE);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_SET_CLIENTS_OFFLINE, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_SET_CLIENTS_OFFLINE, 403, "Permission denied - Admin only");
                    return;
                }

                bool offline = bool.Parse(metadata["Offline"].ToString());
                ServerOptions.Instance.MainOption.ClientsOfflineOverride = offline;
                ServerOptions.Instance.SaveMainOption();

                string message = offline
                    ? "Clients offline mode enabled (overriding license setting)"
                    : "Clients offline mode disabled (overriding license setting)";

                await SendResponse(MESSAGE_TYPE.RESPONSE_SET_CLIENTS_OFFLINE, 200,
                    message,
                    new Dictionary<string, object> { { "ClientsOfflineOverride", offline } });

                Console.ForegroundColor = offline ? ConsoleColor.Yellow : ConsoleColor.Green;
                Console2.WriteLine($"Clients offline override set to {offline.ToString().ToUpper()}", true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine("HandleSetClientsOffline error: " + ex.Message, true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_SET_CLIENTS_OFFLINE, 500, "Server error: " + ex.Message);
            }
        }

        // Validate admin session
        private async Task<bool> ValidateAdminSession(string sessionToken)
        {
            // Returns true for any caller while permissions are off. With them on, the token must
            // name an active session whose user is active and at level 3. Any exception during the
            // lookups counts as false.
            if (!ServerOptions.Instance.MainOption.PermissionsEnabled)
            {
                return true;
            }


            // A missing token fails here without touching the database.
            if (string.IsNullOrEmpty(sessionToken))
            {
                return false;
            }

            try
            {
                var session = _userDb.GetSessionByToken(sessionToken);
                if (session == null || !session.IsActive)
                {
                    return false;
                }


                var user = _userDb.GetUserById(session.UserId);
                if (user == null || !user.IsActive)
                {
                    return false;
                }

                // Only level 3 passes; HandleListUsers names that level Admin.
                return user.PermissionLevel == 3; // Admin only
            }
            catch
            {
                return false;
            }
        }

        // Handle add user to team request (admin only)
        private async Task HandleAddUserToTeam(MessageReceivedEventArgs args)
        {
            // Admin-only: links an existing user to an existing team. Unlike most handlers, the
            // ids are read with TryParse, so a bad id gets 400 rather than 500.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_ADD_USER_TO_TEAM);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_ADD_USER_TO_TEAM, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_ADD_USER_TO_TEAM, 403, "Admin permission required");
                    return;
                }


                if (!long.TryParse(metadata["UserId"]?.ToString(), out long userId))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_ADD_USER_TO_TEAM, 400, "Invalid UserId");
                    return;
                }

                if (!long.TryParse(metadata["TeamId"]?.ToString(), out long teamId))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_ADD_USER_TO_TEAM, 400, "Invalid TeamId");
                    return;
                }


                // The user is checked before the team, so when both are missing the reply names
                // the user.
                var user = _userDb.GetUserById(userId);
                if (user == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_ADD_USER_TO_TEAM, 404, "User not found");
                    return;
                }

                var team = _userDb.GetTeamById(teamId);
                if (team == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_ADD_USER_TO_TEAM, 404, "Team not found");
                    return;
                }

                // Both records exist at this point.
                _userDb.AddUserToTeam(userId, teamId);

                await SendResponse(MESSAGE_TYPE.RESPONSE_ADD_USER_TO_TEAM, 200, $"User '{user.Username}' added to team '{team.TeamName}' successfully");

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"User '{user.Username}' added to team '{team.TeamName}'", true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleAddUserToTeam error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_ADD_USER_TO_TEAM, 500, "Server error: " + ex.Message);
            }
        }

        // Handle remove user from team request (admin only)
        private async Task HandleRemoveUserFromTeam(MessageReceivedEventArgs args)
        {
            // Mirror of HandleAddUserToTeam: the same checks in the same order, after which the
            // link is removed.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_REMOVE_USER_FROM_TEAM);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_USER_FROM_TEAM, 400, "Missing metadata");
                    return;
                }

                string sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_USER_FROM_TEAM, 403, "Admin permission required");
                    return;
                }


                if (!long.TryParse(metadata["UserId"]?.ToString(), out long userId))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_USER_FROM_TEAM, 400, "Invalid UserId");
                    return;
                }

                if (!long.TryParse(metadata["TeamId"]?.ToString(), out long teamId))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_USER_FROM_TEAM, 400, "Invalid TeamId");
                    return;
                }


                var user = _userDb.GetUserById(userId);
                if (user == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_USER_FROM_TEAM, 404, "User not found");
                    return;
                }

                var team = _userDb.GetTeamById(teamId);
                if (team == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_USER_FROM_TEAM, 404, "Team not found");
                    return;
                }

                // Both records exist at this point.
                _userDb.RemoveUserFromTeam(userId, teamId);

                await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_USER_FROM_TEAM, 200, $"User '{user.Username}' removed from team '{team.TeamName}' successfully");

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console2.WriteLine($"User '{user.Username}' removed from team '{team.TeamName}'", true);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleRemoveUserFromTeam error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_USER_FROM_TEAM, 500, "Server error: " + ex.Message);
            }
        }

        // Helper method to send permission response
        private async Task SendResponse(MESSAGE_TYPE messageType, int status, string message,
            Dictionary<string, object> additionalData = null)
        {
            // Builds the shared reply format: Status and Message first, then the extra fields
            // copied over them. An extra key named Status or Message would replace those values.
            var response = new Dictionary<string, object>
            {
                { "Status", status },
                { "Message", message }
            };

            if (additionalData != null)
            {
                foreach (var kvp in additionalData)
                {
                    // The indexer assignment overwrites existing keys instead of throwing on
                    // duplicates.
                    response[kvp.Key] = kvp.Value;
                }
            }

            // The reply goes to _LastGuid, the client whose message is being handled.
            await _Server.SendAsync(_LastGuid, messageType.ToString(), response);
        }

        // Handle get next port request - no authentication required
        private async Task HandleGetNextPort(MessageReceivedEventArgs args)
        {
            // Hands out the next free port for database sharing. It needs the addon but no
            // session.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_GET_NEXT_PORT);
                    return;
                }

                int nextPort;
                // Taken under _userDbLock, so this lookup does not interleave with the database
                // work of HandleRegisterDatabase and the other shared-database handlers.
                lock (_userDbLock)
                {
                    nextPort = _userDb.GetNextAvailablePort();
                }

                // GetNextAvailablePort returns -1 when no port is free, and that becomes 503.
                if (nextPort == -1)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_GET_NEXT_PORT, 503, "No ports available in range 9000-9100");
                    return;
                }

                var response = new Dictionary<string, object>
                {
                    { "Port", nextPort }
                };
                await SendResponse(MESSAGE_TYPE.RESPONSE_GET_NEXT_PORT, 200, "Port assigned", response);
                Console2.WriteLine($"Assigned port {nextPort} for database sharing", true);
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleGetNextPort error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_GET_NEXT_PORT, 500, "Server error: " + ex.Message);
            }
        }

        // Handle register database request (requires auth)
        private async Task HandleRegisterDatabase(MessageReceivedEventArgs args)
        {
            // Registers or re-registers a shared database. The host IP is the sender's connection
            // IP, unless that is loopback or empty; then the client's "HostIP" is used, or failing
            // that the server's LAN IP, and a result that is still loopback is refused with 400.
            // The user needs Curator level (2) or higher.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_REGISTER_DATABASE);
                    return;
                }

                var metadata = args.Metadata;
                // All four keys are required even while permissions are off, and the session below
                // is checked in either case.
                if (metadata == null || !metadata.ContainsKey("DatabaseUUID") ||
                    !metadata.ContainsKey("DatabaseName") || !metadata.ContainsKey("Port") ||
                    !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REGISTER_DATABASE, 400, "Missing required fields");
                    return;
                }

                string dbUUID = metadata["DatabaseUUID"].ToString();
                string dbName = metadata["DatabaseName"].ToString();
                // A null Port value falls back to "0" and parses as 0; a non-numeric one throws
                // and ends in 500.
                int port = Convert.ToInt32(metadata["Port"]?.ToString() ?? "0");
                string sessionToken = metadata["SessionToken"].ToString();

                // Client-provided HostIP, used when the connection IP is loopback
                string clientHostIP = metadata.ContainsKey("HostIP") ? metadata["HostIP"]?.ToString() : null;
                string hostIP = GetIPPortData(args.Client.IpPort).Item1;

                // A loopback connection IP is replaced by the client's HostIP if that is not loopback,
                // otherwise by the server's LAN IP.
                if (hostIP == "127.0.0.1" || hostIP == "::1" || string.IsNullOrEmpty(hostIP))
                {
                    // Connection IP is loopback — check if client provided its own HostIP
                    if (!string.IsNullOrEmpty(clientHostIP) && clientHostIP != "127.0.0.1" && clientHostIP != "::1")
                    {
                        Console2.WriteLine($"Using client-provided HostIP {clientHostIP} instead of detected localhost IP", true);
                        hostIP = clientHostIP;
                    }
                    else
                    {
                        // Neither detected nor provided IP is valid, try to get server's LAN IP as fallback
                        string serverLanIP = Utils.GetLocalIPAddress2();
                        // The server's own LAN address is the fallback. If that is empty or
                        // loopback, hostIP stays loopback and the check below refuses the request.
                        if (!string.IsNullOrEmpty(serverLanIP) && serverLanIP != "127.0.0.1")
                        {
                            Console2.WriteLine($"Using server's LAN IP {serverLanIP} for same-machine database registration", true);
                            hostIP = serverLanIP;
                        }
                    }
                }

                // Final check: reject localhost registration
                if (hostIP == "127.0.0.1" || hostIP == "::1" || string.IsNullOrEmpty(hostIP))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REGISTER_DATABASE, 400, "Cannot register database: Unable to determine valid LAN IP address. Please ensure network is connected.");
                    Console2.WriteLine("ERROR: Refusing to store localhost IP in LLS.db - network may be down", true);
                    return;
                }

                // The outcome is collected in these locals inside the lock and sent after it,
                // because await cannot run inside a lock.
                int status = 0;
                string message = "";
                Dictionary<string, object> responseData = null;
                string logMessage = null;

                // The session, user, existing-row and port checks and the write run as one unit
                // under _userDbLock, so registrations of the same UUID or port are checked one at
                // a time.
                lock (_userDbLock)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        status = 401; message = "Invalid session";
                    }
                    else
                    {
                        var user = _userDb.GetUserById(session.UserId);
                        // An unknown user, or one below level 2 (Curator), gets 403.
                        if (user == null || user.PermissionLevel < 2)
                        {
                            status = 403; message = "Curator or higher permission required to share databases";
                        }
                        else
                        {
                            var existing = _userDb.GetSharedDatabaseByUUID(dbUUID);
                            // An existing UUID may only be re-registered by its creator or by a
                            // level-3 user. Example: a Curator who did not create it gets 403,
                            // while an admin passes.
                            if (existing != null && existing.CreatedByUserId != user.Id && user.PermissionLevel < 3)
                            {
                                status = 403; message = "Only the owner or admin can re-register this database";
                            }
                            else if (existing != null)
                            {
                                // Re-registration updates host, port and the active flag in place
                                // and returns the existing id with 200. The port-in-use check
                                // below is not applied to this case.
                                existing.HostIP = hostIP ?? "unknown";
                                existing.Port = port;
                                existing.IsActive = true;
                                _userDb.UpdateSharedDatabase(existing);
                                status = 200; message = "Database re-registered";
                                responseData = new Dictionary<string, object> { { "DatabaseId", existing.Id } };
                                logMessage = $"Database '{dbName}' re-registered by {user.Username} at {hostIP}:{port}";
                            }
                            else if (_userDb.IsPortInUse(port))
                            {
                                // For a new registration, a port already held by another shared
                                // database gives 409; otherwise a new row is created and 201 is
                                // returned.
                                status = 409; message = "Port already in use";
                            }
                            else
                            {
                                var newDb = new SharedDatabase
                                {
                                    DatabaseUUID = dbUUID,
                                    DatabaseName = dbName,
                                    HostIP = hostIP ?? "unknown",
                                    Port = port,
                                    CreatedByUserId = user.Id,
                                    IsActive = true
                                };
                                long dbId = _userDb.CreateSharedDatabase(newDb);
                                status = 201; message = "Database registered";
                                responseData = new Dictionary<string, object> { { "DatabaseId", dbId } };
                                logMessage = $"Database '{dbName}' registered by {user.Username} at {hostIP}:{port}";
                            }
                        }
                    }
                }

                // The DatabaseId field is sent only on success, and only then is the log line
                // written.
                if (responseData != null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REGISTER_DATABASE, status, message, responseData);
                }
                else
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REGISTER_DATABASE, status, message);
                }

                if (logMessage != null)
                {
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console2.WriteLine(logMessage, true);
                    Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleRegisterDatabase error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_REGISTER_DATABASE, 500, "Server error: " + ex.Message);
            }
        }

        // Handle unregister database request (requires auth, owner or admin)
        private async Task HandleUnregisterDatabase(MessageReceivedEventArgs args)
        {
            // Marks a shared database inactive instead of deleting it. The session's user must be
            // its creator or a level-3 user.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_UNREGISTER_DATABASE);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null || !metadata.ContainsKey("DatabaseUUID") || !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_UNREGISTER_DATABASE, 400, "Missing required fields");
                    return;
                }

                string dbUUID = metadata["DatabaseUUID"].ToString();
                string sessionToken = metadata["SessionToken"].ToString();

                // Everything here, including the replies, happens inside _userDbLock. Because C#
                // forbids await inside a lock, the SendResponse calls in this block are not
                // awaited.
                lock (_userDbLock)
                {
                var session = _userDb.GetSessionByToken(sessionToken);
                if (session == null)
                {
                    SendResponse(MESSAGE_TYPE.RESPONSE_UNREGISTER_DATABASE, 401, "Invalid session");
                    return;
                }

                var user = _userDb.GetUserById(session.UserId);
                // The database row is looked up before the ownership check below.
                var database = _userDb.GetSharedDatabaseByUUID(dbUUID);

                if (database == null)
                {
                    SendResponse(MESSAGE_TYPE.RESPONSE_UNREGISTER_DATABASE, 404, "Database not found");
                    return;
                }

                // Permission check: owner or admin can unregister
                if (database.CreatedByUserId != user.Id && user.PermissionLevel < 3)
                {
                    // Reached when the user neither created the database nor has level 3.
                    SendResponse(MESSAGE_TYPE.RESPONSE_UNREGISTER_DATABASE, 403, "Only the owner or admin can unregister this database");
                    return;
                }

                    // Mark as inactive instead of deleting
                    _userDb.DeactivateSharedDatabase(dbUUID);
                SendResponse(MESSAGE_TYPE.RESPONSE_UNREGISTER_DATABASE, 200, "Database unregistered");

                Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine($"Database '{database.DatabaseName}' unregistered by {user.Username}", true);
                Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleUnregisterDatabase error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_UNREGISTER_DATABASE, 500, "Server error: " + ex.Message);
            }
        }

        // Handle list shared databases request (returns all databases, each flagged with the user's access)
        private async Task HandleListSharedDatabases(MessageReceivedEventArgs args)
        {
            // Lists every shared database with a HasAccess flag on each row. With permissions off,
            // every row is accessible and no team names are sent. With them on, the token must be
            // valid; admins get access to all rows, and other users only to databases assigned to
            // their teams.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_LIST_SHARED_DATABASES);
                    return;
                }

                var metadata = args.Metadata;
                // Check if permissions are disabled (single-user mode)
                bool permissionsDisabled = !ServerOptions.Instance.MainOption.PermissionsEnabled;
                
                // Only require SessionToken if permissions are enabled
                if (!permissionsDisabled)
                {
                    if (metadata == null || !metadata.ContainsKey("SessionToken"))
                    {
                        await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_SHARED_DATABASES, 400, "Missing session token");
                        return;
                    }
                }

                // While permissions are off the token is optional, may be null, and is not used.
                string sessionToken = metadata?.ContainsKey("SessionToken") == true ? metadata["SessionToken"]?.ToString() : null;

                lock (_userDbLock)
                {
                    long userId = 0;
                    // Example: with permissions off, isAdmin is true and userId stays 0, so every
                    // row has HasAccess true and UserTeams is empty.
                    bool isAdmin = permissionsDisabled; // If permissions disabled, everyone is "admin" for visibility
                    
                    if (!permissionsDisabled)
                    {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        SendResponse(MESSAGE_TYPE.RESPONSE_LIST_SHARED_DATABASES, 401, "Invalid session");
                        return;
                    }
                    userId = session.UserId;
                        var user = _userDb.GetUserById(session.UserId);
                        // An unknown user gives null >= 3, which C# evaluates as false, so that
                        // user is treated as a non-admin.
                        isAdmin = user?.PermissionLevel >= 3;
                    }
                    
                    var allDatabases = _userDb.GetAllSharedDatabases();
                    
                    // Get databases visible to this user
                    var accessibleDbIds = new HashSet<long>();
                    // Admins skip this lookup, since isAdmin already grants access to every row.
                    if (!isAdmin && userId > 0)
                    {
                        // Normal user - access only to databases from their teams
                        var userDatabases = _userDb.GetDatabasesForUser(userId);
                        foreach (var db in userDatabases)
                        {
                            accessibleDbIds.Add(db.Id);
                        }
                    }

                    // Get server's LAN IP to convert localhost to LAN IP for remote clients
                    string serverLanIP = Utils.GetLocalIPAddress2();

                    // One creator lookup per database; an unknown creator shows as "Unknown".
                    var databaseList = allDatabases.Select(db =>
                    {
                        var creator = _userDb.GetUserById(db.CreatedByUserId);
                        
                        // Convert hostIP to LAN IP if it's localhost - this ensures remote clients 
                        // can connect to the database. Even if a registration somehow stored localhost,
                        // we convert it here when sending to clients.
                        string hostIPToSend = db.HostIP;
                        // A loopback host address stored earlier is replaced in the reply by the
                        // server's LAN IP when one is found. The stored row itself is not changed.
                        if (db.HostIP == "127.0.0.1" || db.HostIP == "::1")
                        {
                            if (!string.IsNullOrEmpty(serverLanIP))
                            {
                                hostIPToSend = serverLanIP;
                            }
                        }
                        
                        return new Dictionary<string, object>
                        {
                            { "Id", db.Id },
                            { "DatabaseUUID", db.DatabaseUUID },
                            { "DatabaseName", db.DatabaseName },
                            { "HostIP", hostIPToSend }, // Always send LAN IP, not localhost
                            { "Port", db.Port },
                            { "CreatedByUserId", db.CreatedByUserId },
                            { "CreatedByUsername", creator?.Username ?? "Unknown" },
                            { "HasAccess", isAdmin || accessibleDbIds.Contains(db.Id) }
                        };
                    }).ToList();

                    // Get user's teams to show what teams they're in
                    var userTeams = new List<string>();
                    // Team names are sent only for a known user. With permissions off, userId
                    // stays 0 and the list is empty.
                    if (userId > 0)
                    {
                        var teams = _userDb.GetUserTeams(userId);
                        userTeams = teams.Select(t => t.TeamName).ToList();
                    }

                    var responseData = new Dictionary<string, object>
                    {
                        { "Databases", databaseList },
                        { "UserTeams", string.Join(", ", userTeams) }
                    };

                    // Sent from inside the lock, so this call is not awaited.
                    SendResponse(MESSAGE_TYPE.RESPONSE_LIST_SHARED_DATABASES, 200, "Success", responseData);
                    Console2.WriteLine($"Sent {databaseList.Count} shared databases, {userTeams.Count} user teams (permissionsDisabled={permissionsDisabled})", true);
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleListSharedDatabases error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_SHARED_DATABASES, 500, "Server error: " + ex.Message);
            }
        }

        // Handle update database IP request (requires auth)
        private async Task HandleUpdateDatabaseIP(MessageReceivedEventArgs args)
        {
            // Moves a shared database to the sender's current address, resolved the same way as in
            // HandleRegisterDatabase. Only the creator or a level-3 user may do it.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.UPDATE_DATABASE_IP_R);
                    return;
                }

                var metadata = args.Metadata;
                if (metadata == null || !metadata.ContainsKey("DatabaseUUID") || !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.UPDATE_DATABASE_IP_R, 400, "Missing required fields");
                    return;
                }

                string dbUUID = metadata["DatabaseUUID"].ToString();
                string sessionToken = metadata["SessionToken"].ToString();
                
                // Client-provided HostIP, used when the connection IP is loopback
                string clientHostIP = metadata.ContainsKey("HostIP") ? metadata["HostIP"]?.ToString() : null;
                // The connection's IP is the default; the loopback handling below replaces it the
                // same way as in HandleRegisterDatabase.
                string newHostIP = GetIPPortData(args.Client.IpPort).Item1;

                // A loopback connection IP is replaced by the client's HostIP if that is not loopback,
                // otherwise by the server's LAN IP.
                if (newHostIP == "127.0.0.1" || newHostIP == "::1" || string.IsNullOrEmpty(newHostIP))
                {
                    if (!string.IsNullOrEmpty(clientHostIP) && clientHostIP != "127.0.0.1" && clientHostIP != "::1")
                    {
                        Console2.WriteLine($"Using client-provided HostIP {clientHostIP} instead of detected localhost IP", true);
                        newHostIP = clientHostIP;
                    }
                    else
                    {
                        // Neither detected nor provided IP is valid, try to get server's LAN IP as fallback
                        string serverLanIP = Utils.GetLocalIPAddress2();
                        if (!string.IsNullOrEmpty(serverLanIP) && serverLanIP != "127.0.0.1")
                        {
                            Console2.WriteLine($"Using server's LAN IP {serverLanIP} for database IP update", true);
                            newHostIP = serverLanIP;
                        }
                    }
                }

                // Final check: reject localhost update
                if (newHostIP == "127.0.0.1" || newHostIP == "::1" || string.IsNullOrEmpty(newHostIP))
                {
                    // A loopback or empty address is never written; the request ends here with
                    // 400.
                    await SendResponse(MESSAGE_TYPE.UPDATE_DATABASE_IP_R, 400, "Cannot update database IP: Unable to determine valid LAN IP address.");
                    Console2.WriteLine("ERROR: Refusing to store localhost IP in LLS.db", true);
                    return;
                }

                int status = 0;
                string message = "";
                Dictionary<string, object> responseData = null;
                string dbName = null;

                // The lookups and the update run under _userDbLock, and the reply is sent after
                // the lock, as in HandleRegisterDatabase.
                lock (_userDbLock)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        status = 401; message = "Invalid session";
                    }
                    else
                    {
                        // The creator check comes first. A user who cannot be found counts as
                        // level 0, so in that case only the creator passes.
                        var database = _userDb.GetSharedDatabaseByUUID(dbUUID);
                        if (database == null)
                        {
                            status = 404; message = "Database not found";
                        }
                        else if (database.CreatedByUserId != session.UserId && (_userDb.GetUserById(session.UserId)?.PermissionLevel ?? 0) < 3)
                        {
                            status = 403; message = "Only the owner or admin can update this database";
                        }
                        else
                        {
                            // Only the host IP changes here; the port and the active flag stay as
                            // they are.
                            _userDb.UpdateSharedDatabaseIP(dbUUID, newHostIP);
                            status = 200; message = "IP updated";
                            responseData = new Dictionary<string, object> { { "NewIP", newHostIP } };
                            dbName = database.DatabaseName;
                        }
                    }
                }

                // The log line is written only when the update succeeded.
                if (responseData != null)
                {
                    await SendResponse(MESSAGE_TYPE.UPDATE_DATABASE_IP_R, status, message, responseData);
                    Console2.WriteLine($"Database '{dbName}' IP updated to {responseData["NewIP"]}", true);
                }
                else
                {
                    await SendResponse(MESSAGE_TYPE.UPDATE_DATABASE_IP_R, status, message);
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleUpdateDatabaseIP error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.UPDATE_DATABASE_IP_R, 500, "Server error: " + ex.Message);
            }
        }

        // Handle assign team to database request (admin only)
        private async Task HandleAssignTeamToDatabase(MessageReceivedEventArgs args)
        {
            // Gives a team access to a shared database. With permissions on, the caller must be a
            // level-3 user; with them off anyone may, and the assignment is recorded with user id
            // 0.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE);
                    return;
                }

                var metadata = args.Metadata;
                bool permissionsDisabled = !ServerOptions.Instance.MainOption.PermissionsEnabled;
                
                if (metadata == null || !metadata.ContainsKey("TeamId") || !metadata.ContainsKey("DatabaseId"))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE, 400, "Missing required fields");
                    return;
                }

                // Only require SessionToken if permissions are enabled
                if (!permissionsDisabled && !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE, 400, "Missing session token");
                    return;
                }

                // A null value becomes "0"; a non-numeric one throws and ends in the 500 reply.
                long teamId = Convert.ToInt64(metadata["TeamId"]?.ToString() ?? "0");
                long databaseId = Convert.ToInt64(metadata["DatabaseId"]?.ToString() ?? "0");
                string sessionToken = metadata.ContainsKey("SessionToken") ? metadata["SessionToken"]?.ToString() : null;

                if (!permissionsDisabled && string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE, 400, "Invalid session token");
                    return;
                }

                // Checked before the lock because _userDb stays null when
                // InitializePermissionSystem failed early.
                if (_userDb == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE, 500, "Permission system not initialized");
                    return;
                }

                lock (_userDbLock)
                {
                // Defaults for the log text and the assigner id while permissions are off.
                string logUsername = "Admin (permissions disabled)";
                long logUserId = 0;
                
                if (!permissionsDisabled)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        SendResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE, 401, "Invalid session");
                        return;
                    }

                    var sessionUser = _userDb.GetUserById(session.UserId);
                    if (sessionUser == null || sessionUser.PermissionLevel < 3)
                    {
                        SendResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE, 403, "Admin permission required");
                        return;
                    }
                    logUsername = sessionUser.Username;
                    logUserId = sessionUser.Id;
                }

                // Both records are looked up before either 404 is sent, so a missing team is
                // reported even when the database is missing as well.
                var team = _userDb.GetTeamById(teamId);
                var database = _userDb.GetSharedDatabaseById(databaseId);

                if (team == null)
                {
                    SendResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE, 404, "Team not found");
                    return;
                }

                if (database == null)
                {
                    SendResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE, 404, "Database not found");
                    return;
                }

                // logUserId is the acting admin's id, or 0 when permissions are off.
                _userDb.AssignTeamToDatabase(teamId, databaseId, logUserId);
                SendResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE, 200, "Team assigned to database");

                Console.ForegroundColor = ConsoleColor.Cyan;
                    Console2.WriteLine($"Team '{team.TeamName}' granted access to database '{database.DatabaseName}' by {logUsername}", true);
                Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleAssignTeamToDatabase error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_ASSIGN_TEAM_TO_DATABASE, 500, "Server error: " + ex.Message);
            }
        }

        // Handle remove team from database request (admin only)
        private async Task HandleRemoveTeamFromDatabase(MessageReceivedEventArgs args)
        {
            // Revokes a team's access to a database under the same permission rules as
            // HandleAssignTeamToDatabase. The team and the database are not required to exist, and
            // the log shows empty names when they do not.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_REMOVE_TEAM_FROM_DATABASE);
                    return;
                }

                var metadata = args.Metadata;
                bool permissionsDisabled = !ServerOptions.Instance.MainOption.PermissionsEnabled;
                
                if (metadata == null || !metadata.ContainsKey("TeamId") || !metadata.ContainsKey("DatabaseId"))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_TEAM_FROM_DATABASE, 400, "Missing required fields");
                    return;
                }

                // Only require SessionToken if permissions are enabled
                if (!permissionsDisabled && !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_TEAM_FROM_DATABASE, 400, "Missing session token");
                    return;
                }

                // Same parsing as in HandleAssignTeamToDatabase: null becomes 0, and non-numeric
                // text throws and gives 500.
                long teamId = Convert.ToInt64(metadata["TeamId"]?.ToString() ?? "0");
                long databaseId = Convert.ToInt64(metadata["DatabaseId"]?.ToString() ?? "0");
                string sessionToken = metadata.ContainsKey("SessionToken") ? metadata["SessionToken"]?.ToString() : null;

                if (!permissionsDisabled && string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_TEAM_FROM_DATABASE, 400, "Invalid session token");
                    return;
                }

                if (_userDb == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_TEAM_FROM_DATABASE, 500, "Permission system not initialized");
                    return;
                }

                lock (_userDbLock)
                {
                string logUsername = "Admin (permissions disabled)";
                
                if (!permissionsDisabled)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_TEAM_FROM_DATABASE, 401, "Invalid session");
                        return;
                    }

                    var sessionUser = _userDb.GetUserById(session.UserId);
                    if (sessionUser == null || sessionUser.PermissionLevel < 3)
                    {
                        SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_TEAM_FROM_DATABASE, 403, "Admin permission required");
                        return;
                    }
                    logUsername = sessionUser.Username;
                }

                var team = _userDb.GetTeamById(teamId);
                var database = _userDb.GetSharedDatabaseById(databaseId);

                // Runs whether or not the lookups above found anything.
                _userDb.RemoveTeamFromDatabase(teamId, databaseId);
                SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_TEAM_FROM_DATABASE, 200, "Team removed from database");

                Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine($"Team '{team?.TeamName}' access revoked from database '{database?.DatabaseName}' by {logUsername}", true);
                Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleRemoveTeamFromDatabase error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_REMOVE_TEAM_FROM_DATABASE, 500, "Server error: " + ex.Message);
            }
        }

        // Handle list database teams request (admin only)
        private async Task HandleListDatabaseTeams(MessageReceivedEventArgs args)
        {
            // Lists the teams that have access to one database, with each team's default level and
            // member count. While permissions are on, the caller must be a level-3 user.
            try
            {
                if (!IsTeamsAddonEnabled())
                {
                    await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.RESPONSE_LIST_DATABASE_TEAMS);
                    return;
                }

                var metadata = args.Metadata;
                bool permissionsDisabled = !ServerOptions.Instance.MainOption.PermissionsEnabled;
                
                if (metadata == null || !metadata.ContainsKey("DatabaseId"))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_DATABASE_TEAMS, 400, "Missing required fields");
                    return;
                }

                // Only require SessionToken if permissions are enabled
                if (!permissionsDisabled && !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_DATABASE_TEAMS, 400, "Missing session token");
                    return;
                }

                // Same parsing rule as in the other database-team handlers.
                long databaseId = Convert.ToInt64(metadata["DatabaseId"]?.ToString() ?? "0");
                string sessionToken = metadata.ContainsKey("SessionToken") ? metadata["SessionToken"]?.ToString() : null;

                if (!permissionsDisabled && string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_DATABASE_TEAMS, 400, "Invalid session token");
                    return;
                }

                if (_userDb == null)
                {
                    await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_DATABASE_TEAMS, 500, "Permission system not initialized");
                    return;
                }

                lock (_userDbLock)
                {
                if (!permissionsDisabled)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        SendResponse(MESSAGE_TYPE.RESPONSE_LIST_DATABASE_TEAMS, 401, "Invalid session");
                        return;
                    }

                    var user = _userDb.GetUserById(session.UserId);
                    if (user == null || user.PermissionLevel < 3)
                    {
                        SendResponse(MESSAGE_TYPE.RESPONSE_LIST_DATABASE_TEAMS, 403, "Admin permission required");
                        return;
                    }
                }

                // Reached only after the session and level checks, or directly while permissions
                // are off.
                var teams = _userDb.GetTeamsForDatabase(databaseId);
                // Sent as a list of dictionaries rather than as a JSON string, unlike
                // HandleListTeams; member counts are looked up one team at a time.
                var teamList = teams.Select(t => new Dictionary<string, object>
                {
                    { "TeamId", t.Id },
                    { "Name", t.TeamName },
                    { "DefaultPermission", t.DefaultPermissionLevel },
                    { "MemberCount", _userDb.GetTeamMemberCount(t.Id) }
                }).ToList();

                var responseData = new Dictionary<string, object>
                    {
                    { "Teams", teamList }
                };

                SendResponse(MESSAGE_TYPE.RESPONSE_LIST_DATABASE_TEAMS, 200, "Success", responseData);
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleListDatabaseTeams error: {ex.Message}", true);
                await SendResponse(MESSAGE_TYPE.RESPONSE_LIST_DATABASE_TEAMS, 500, "Server error: " + ex.Message);
            }
        }

        #endregion
    }
}

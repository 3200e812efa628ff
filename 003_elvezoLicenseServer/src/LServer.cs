/*
 * Runs a TCP server on port 9000 that lends a fixed pool of license seats to clients, each
 * identified by an id it sends, and that also answers user, team and shared-database requests
 * backed by a LicenseServerDb file. RunServer builds and configures the BHTcpServer, opens the
 * database and loads seat holders and id-to-IP mappings from it. It then starts listening, starts
 * a one-minute health timer, polls its cancellation token and saves everything on the way out.
 * MessageReceived matches each message body against MESSAGE_TYPE names: it handles license traffic
 * itself, using _activeClients, _MAC2IPTable and _ClientInfos under _lock, or awaits one of the
 * Handle methods, which reply through SendResponse to the sender held in _ReplyGuid.
 * CheckClientHealth frees seats whose holders have not answered pings for over three minutes,
 * pings every connection and broadcasts a status summary, and InitializePermissionSystem must run
 * before the two load methods because both do nothing while _userDb is null.
 */
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using elvezo.Helper;
using elvezo.License;
using elvezo.LicenseServer.Data;
using elvezo.LicenseServer.Entities;
using elvezo.LicenseServer.Security;
using elvezo.Tcp;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace elvezo.LicenseServer
{
	/// <summary>
	/// Process-wide license server; seat bookkeeping lives in the dictionaries below and is shared
	/// by the TCP event callbacks, the health timer and the message handlers, which can run on
	/// different threads.
	/// </summary>
	public class LServer
	{
		/// <summary>
		/// Backing field for Instance; stays null until the first read creates the server.
		/// </summary>
		private static LServer _Inst;

		/// <summary>
		/// Creates the instance on first read through ??; later reads return the same object.
		/// </summary>
		public static LServer Instance
		{
			get { return _Inst ?? (_Inst = new LServer()); }
		}

		#region Private-Members

		/// <summary>
		/// Guards the seat bookkeeping: GrantLicense, ReleaseLicense, the pong update and the
		/// stale-client sweep take it, so the capacity check, the dictionary change and the
		/// LManager counter change happen as one step.
		/// </summary>
		private readonly object _lock = new object();

		/// <summary>
		/// Seat holders keyed by the client-sent id, with the same string stored in Serial;
		/// LastDateTime is UTC, set on grant and refreshed by each pong. LoadInfos sets
		/// LManager.ActivatedQuantity to its Count, and GrantLicense, ReleaseLicense and the health
		/// sweep change the dictionary and the counter together.
		/// </summary>
		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TimeSerialRecord> _activeClients =
			new System.Collections.Concurrent.ConcurrentDictionary<string, TimeSerialRecord>();

		/// <summary>
		/// Per-host connection info keyed by IP without the port, so two connections from one host
		/// share one entry and the later one overwrites it. Its times are local DateTime.Now ticks.
		/// </summary>
		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ClientInfo> _ClientInfos =
			new System.Collections.Concurrent.ConcurrentDictionary<string, ClientInfo>();

		/// <summary>
		/// Maps a client id to the IP it last requested a license from. Lookups by IP go through
		/// GetMACAddressFromIP, which scans the values; one id holds one IP, but one IP can sit
		/// under several ids. No code in this class removes entries.
		/// </summary>
		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _MAC2IPTable =
			new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

		/// <summary>
		/// Legacy JSON file names in the documents folder; the load methods read each once, merge
		/// it into the database and delete it.
		/// </summary>
		private readonly String _infosFile = "infos.json";
		private readonly String _mac2IPTableFile = "mactable.json";
		/// <summary>
		/// Fires CheckClientHealth once at start and then every minute; disposed in RunServer's
		/// finally block.
		/// </summary>
		private System.Threading.Timer _pingTimer;
		private string _ServerIp = "";
		private int _ServerPort;
		private bool _Ssl;
		private string _CertFile = "";
		private string _CertPass = "";
		/// <summary>
		/// These three are overwritten in the SSL branch of RunServer before they reach the server
		/// settings; DebugMessages is passed to the server as is.
		/// </summary>
		private bool _DebugMessages = true;
		private bool _AcceptInvalidCerts = true;
		private bool _MutualAuth = true;
		private BHTcpServer _Server;
		/// <summary>
		/// Connection Guid of the most recent connect, message or sync request, shared by all
		/// callers; the license, data and admin-login replies in MessageReceived are sent to it.
		/// </summary>
		private Guid _LastGuid = Guid.Empty;
		/// <summary>
		/// Per-call reply target: MessageReceived sets it on entry, and an AsyncLocal value set
		/// inside an async method flows into the calls it awaits but not back out, so each Handle
		/// method and SendResponse see the Guid of the message they answer even when messages
		/// overlap.
		/// </summary>
		private readonly System.Threading.AsyncLocal<Guid> _ReplyGuid = new System.Threading.AsyncLocal<Guid>();
		/// <summary>
		/// IP, without the port, of the host that last passed MESSAGE_Login_Request; empty until
		/// then. MESSAGE_Admin_Login is accepted only from this IP, and SendMsgToAdmin sends only
		/// to a connection from it.
		/// </summary>
		private string _AdminClient = "";
		private bool _IsCancelPingThread;
		/// <summary>
		/// Seat record with public fields rather than properties, so LoadInfos has to turn on
		/// IncludeFields when it reads the legacy JSON file, or both values would stay at their
		/// defaults.
		/// </summary>
		class TimeSerialRecord
		{
			public string Serial;
			public DateTime LastDateTime;
		}

		#endregion

		#region Permission-System

		/// <summary>
		/// Taken by the shared-database handlers around their _userDb work, so each
		/// lookup-then-write decision there runs without another such handler in between.
		/// </summary>
		private readonly object _userDbLock = new object();
		/// <summary>
		/// Null until InitializePermissionSystem constructs it; the load and save methods check for
		/// null, while the Handle methods call it directly and an exception there ends in their 500
		/// reply.
		/// </summary>
		private LicenseServerDb _userDb;

		#endregion

		#region Public-Methods

		/// <summary>
		/// True when any active TCP listener on this machine uses the port, whatever address it is
		/// bound to; RunServer uses it to detect another running instance on 9000.
		/// </summary>
		public bool IsPortInUse(int port)
		{
			foreach (IPEndPoint endPoint in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
			{
				if (endPoint.Port == port)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Runs for the life of the server. Being async void, it returns to its caller at the first
		/// await while the polling loop goes on; the loop checks the token every 500 ms, so
		/// shutdown starts up to half a second after cancellation and then runs the finally block.
		/// </summary>
		public async void RunServer(CancellationToken stoppingToken)
		{
			_ServerIp = "0.0.0.0";
			_ServerPort = 9000;
			_Ssl = false;


			// This early return happens before _Server exists and outside the try/finally, so on
			// this path nothing is saved, stopped or disposed.
			if (IsPortInUse(_ServerPort))
			{
				System.Console.ForegroundColor = ConsoleColor.Red;
				System.Console.WriteLine("The License Server is already running as a Service.");
				System.Console.WriteLine("Stop the service version first and then try and launch this console application again after.");
				System.Console.WriteLine("Press Ctrl+C to shut down this app.");
				System.Console.ResetColor();
				return;
			}
			
			// A construction or configuration failure is printed and ends the method before the
			// database is opened or anything is saved.
			try
			{
				// The SSL branch sets certificate options and turns mutual authentication off
				// before the server settings are applied.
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
					_Server = new BHTcpServer(_ServerIp, _ServerPort, _CertFile, _CertPass);
					_Server.Settings.AcceptInvalidCertificates = _AcceptInvalidCerts;
					_Server.Settings.MutuallyAuthenticate = _MutualAuth;
				}

				// Handlers and the sync callback are attached before Start, so the first
				// connections and messages reach them.
				_Server.Events.ClientConnected += ClientConnected;
				_Server.Events.ClientDisconnected += ClientDisconnected;
				_Server.Events.MessageReceived += MessageReceived;
				_Server.Events.ServerStarted += ServerStarted;
				_Server.Events.ServerStopped += ServerStopped;
				_Server.Events.ExceptionEncountered += ExceptionEncountered;
				_Server.Callbacks.SyncRequestReceivedAsync = SyncRequestReceived;

				_Server.Settings.IdleClientTimeoutSeconds = 0;
				_Server.Settings.Logger = Logger;
				_Server.Settings.DebugMessages = _DebugMessages;
				_Server.Settings.NoDelay = true;
				// TCP keepalives let the operating system probe silent connections; the first
				// wait, interval and retry count are passed to the library as given.
				_Server.Keepalive.EnableTcpKeepAlives = true;
				_Server.Keepalive.TcpKeepAliveInterval = 3;
				_Server.Keepalive.TcpKeepAliveTime = 10;
				_Server.Keepalive.TcpKeepAliveRetryCount = 3;
			}
			catch (Exception e)
			{
				Console2.WriteLine(e.ToString());
				return;
			}

			// Startup order matters: the database must exist before the two load calls, and seats
			// are loaded before Start so that returning clients find their seats in place.
			try
			{
				// Initialize Permission System
				InitializePermissionSystem();

				// Both load calls read from _userDb and do nothing if InitializePermissionSystem
				// failed, which leaves both tables empty.
				LoadInfos();
				LoadMac2TableInfo();
				_Server.Start();
				Console2.Server = _Server;
				// License state is refreshed once the server is listening; PrintQuantityInfo below
				// reports the result.
				LManager.Instance.RefreshLicense();
				// A due time of zero runs the first health check at once on a thread-pool thread,
				// then every minute; those runs overlap with message handling, which is why seat
				// changes take _lock.
				_pingTimer = new System.Threading.Timer(CheckClientHealth, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));

				// Prints the starting seat totals once the license has been refreshed.
				PrintQuantityInfo();
				bool runForever = true;
				// Keeps this method, and with it the finally block, waiting until the token is
				// cancelled; the server does its work on its own threads meanwhile.
				while (runForever)
				{
					await Task.Delay(500);
					if (stoppingToken.IsCancellationRequested)
					{
						break;
					}
				}
			}
			catch (Exception e)
			{
				Console2.WriteLine("Exception: " + e.ToString());
			}
			finally
			{
				// Shutdown order: seats and mappings are written to the database before
				// _activeClients is cleared, the timer is stopped before the server it pings is
				// stopped and disposed, and LManager is told last.
				SaveInfos();
				SaveMac2TableInfo();
				_activeClients.Clear();
				// ?. is needed because the timer is still null if _Server.Start threw before it
				// was created.
				_pingTimer?.Dispose();
				_Server.Stop();
				_Server.Dispose();
				LManager.Instance.Ended();
			}
		}

		/// <summary>
		/// Initialize the permission system database
		/// </summary>
		public void InitializePermissionSystem()
		{
			try
			{
				// The database file LLS.db lives in the same documents folder as the legacy JSON
				// files.
				string dbPath = System.IO.Path.Combine(ServerUtils.GetLocalDocumentsFolder(), "LLS.db");
				
				// Construct, create the schema, then make sure a default admin exists; the admin
				// step depends on the schema from Initialize. Any failure is only printed, and the
				// server keeps running.
				_userDb = new LicenseServerDb(dbPath);
				_userDb.Initialize();
				_userDb.CreateDefaultAdminIfNeeded();
				
				System.Console.ForegroundColor = ConsoleColor.Green;
				Console2.WriteLine($"Permission system initialized: {dbPath}");
				System.Console.ResetColor();
			}
			catch (Exception ex)
			{
				System.Console.ForegroundColor = ConsoleColor.Red;
				Console2.WriteLine($"Failed to initialize permission system: {ex.Message}");
				System.Console.ResetColor();
			}
}

		#region Private-Methods

		/// <summary>
		/// Writes each in-memory seat record through SaveActiveClient. Rows for released seats are
		/// not removed here; ReleaseLicense and CheckClientHealth delete them at the moment a seat
		/// is freed.
		/// </summary>
		private void SaveInfos()
		{
			try
			{
				// Nothing is saved when the database never opened.
				if (_userDb != null)
				{
					// Save all active clients to database
					foreach (var kvp in _activeClients)
					{
						_userDb.SaveActiveClient(kvp.Key, kvp.Value.Serial, kvp.Value.LastDateTime);
					}
				}
			}
			catch (Exception e)
			{
				Console2.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// Rebuilds _activeClients from the database, then merges a legacy infos.json if present.
		/// Database rows win on conflict, and file entries are added only for ids not already held.
		/// Example: database A and B, file B and C gives A, B with its database time, and C, and
		/// sets ActivatedQuantity to 3.
		/// </summary>
		private void LoadInfos()
		{
			try
			{
				if (_userDb != null)
				{
					// Load active clients from database using the new GetAllActiveClients method
					var dbActiveClients = _userDb.GetAllActiveClients();
					// Clearing first means the table after a reload holds what the database holds,
					// not a union with leftovers in memory.
					_activeClients.Clear();
					
					foreach (var kvp in dbActiveClients)
					{
						_activeClients[kvp.Key] = new TimeSerialRecord()
						{
							Serial = kvp.Value.serial,
							LastDateTime = kvp.Value.lastActivity
						};
					}
					// The LManager counter is set from the table size rather than incremented, so
					// it starts equal to the number of seat holders.
					LManager.Instance.ActivatedQuantity = _activeClients.Count;
					
					// Migration: Check for legacy file and migrate if exists
					var legacyFilePath = System.IO.Path.Combine(ServerUtils.GetLocalDocumentsFolder(), _infosFile);
					// The file is deleted only after it has been read and parsed; a read or parse
					// failure skips the delete, so the merge is tried again at the next start.
					if (System.IO.File.Exists(legacyFilePath))
					{
						try
						{
							var legacyData = System.IO.File.ReadAllText(legacyFilePath);
							// IncludeFields is needed because TimeSerialRecord exposes public
							// fields, which System.Text.Json ignores by default.
							var legacyClients = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Concurrent.ConcurrentDictionary<string, TimeSerialRecord>>(legacyData, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
							
							// A null or empty result still reaches the delete below, so an empty
							// legacy file is removed without a migration message.
							if (legacyClients != null && legacyClients.Count > 0)
							{
								Console2.WriteLine($"Migrating {legacyClients.Count} active clients from {_infosFile} to database...");
								
								foreach (var kvp in legacyClients)
								{
									// Ids already loaded from the database are skipped, so the
									// file cannot overwrite a newer LastDateTime.
									if (!_activeClients.ContainsKey(kvp.Key))
									{
										_activeClients[kvp.Key] = kvp.Value;
										// Save to database - the legacy file path doesn't have IP:Port, so we'll save what we can
										// and let the next client connection update the proper IP:Port
										_userDb.SaveActiveClient(kvp.Key, kvp.Value.Serial, kvp.Value.LastDateTime);
									}
								}
								
								// Recounted after the merge so the LManager counter includes the
								// migrated seats.
								LManager.Instance.ActivatedQuantity = _activeClients.Count;
							}
							
							// Delete the legacy file after successful migration
							System.IO.File.Delete(legacyFilePath);
							Console2.WriteLine($"Deleted legacy file: {_infosFile}");
						}
						catch (Exception migrationEx)
						{
							Console2.WriteLine($"Migration warning for {_infosFile}: {migrationEx.Message}");
						}
					}
				}
			}
			catch (Exception e)
			{
				Console2.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// Writes every id-to-IP pair through SaveMacIpMapping; nothing is deleted from the
		/// database here.
		/// </summary>
		private void SaveMac2TableInfo()
		{
			try
			{
				if (_userDb != null)
				{
					// Save all MAC-IP mappings to database
					foreach (var kvp in _MAC2IPTable)
					{
						_userDb.SaveMacIpMapping(kvp.Key, kvp.Value);
					}
				}
			}
			catch (Exception e)
			{
				Console2.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// Same pattern as LoadInfos for id-to-IP mappings: the database first, then the legacy
		/// mactable.json merged for missing ids only, then the file is deleted. The values are
		/// plain strings, so the default deserializer options are enough.
		/// </summary>
		private void LoadMac2TableInfo()
		{
			try
			{
				if (_userDb != null)
				{
					// Load MAC-IP mappings from database using the new GetAllMacIpMappings method
					var dbMappings = _userDb.GetAllMacIpMappings();
					// Cleared first so a reload reflects the database alone.
					_MAC2IPTable.Clear();
					
					foreach (var kvp in dbMappings)
					{
						_MAC2IPTable[kvp.Key] = kvp.Value;
					}
					
					// Migration: Check for legacy file and migrate if exists
					var legacyFilePath = System.IO.Path.Combine(ServerUtils.GetLocalDocumentsFolder(), _mac2IPTableFile);
					if (System.IO.File.Exists(legacyFilePath))
					{
						try
						{
							var legacyData = System.IO.File.ReadAllText(legacyFilePath);
							var legacyMappings = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Concurrent.ConcurrentDictionary<string, string>>(legacyData);
							
							if (legacyMappings != null && legacyMappings.Count > 0)
							{
								Console2.WriteLine($"Migrating {legacyMappings.Count} MAC-IP mappings from {_mac2IPTableFile} to database...");
								
								foreach (var kvp in legacyMappings)
								{
									// Ids already present keep the IP from the database.
									if (!_MAC2IPTable.ContainsKey(kvp.Key))
									{
										_MAC2IPTable[kvp.Key] = kvp.Value;
										_userDb.SaveMacIpMapping(kvp.Key, kvp.Value);
									}
								}
							}
							
							// Delete the legacy file after successful migration
							System.IO.File.Delete(legacyFilePath);
							Console2.WriteLine($"Deleted legacy file: {_mac2IPTableFile}");
						}
						catch (Exception migrationEx)
						{
							Console2.WriteLine($"Migration warning for {_mac2IPTableFile}: {migrationEx.Message}");
						}
					}
				}
			}
			catch (Exception e)
			{
				Console2.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// Runs on a timer thread once a minute, in three steps. Under _lock it frees seats whose
		/// last pong is more than three minutes old and deletes their rows, then it pings every
		/// connection, then it broadcasts status. Example: with a last pong at t, the check at t+3
		/// sees exactly 3.0 minutes and keeps the seat, and the check at t+4 releases it.
		/// </summary>
		private async void CheckClientHealth(object? state)
		{
			bool bChanged = false;
			// Ids freed in this sweep; their database rows are removed after the loop.
			List<string> listStale = new List<string>();
			
			// The whole sweep holds _lock, so no pong or grant can land between the age check and
			// the removal.
			lock (_lock)
			{
				var now = DateTime.UtcNow;
				// Keys returns a snapshot copy, so removing entries inside this loop does not
				// disturb the enumeration.
				foreach (var key in _activeClients.Keys)
				{
					try
					{
						// Ages are compared in UTC, matching the UtcNow stamps written by
						// GrantLicense and the pong handler.
						if ((now - _activeClients[key].LastDateTime).TotalMinutes > 3)
						{
							Console2.WriteLine("[!] Client " + key + " No Response -> Release License");
							_activeClients.TryRemove(key, out var oldRecord);
							// Paired with the removal, as in ReleaseLicense, so the LManager
							// in-use counter drops by one for each freed seat.
							LManager.Instance.DecreaseAvailableLicenses();
							listStale.Add(key);
							bChanged = true;
						}
					}
					catch (Exception e)
					{
						Console2.WriteLine(e.Message);
					}
				}
				
				// Remove stale entries from database
				foreach (var key in listStale)
				{
					_userDb?.RemoveActiveClient(key);
				}
			}

			// Prints the totals only when at least one seat was released.
			if (bChanged)
			{
				PrintQuantityInfo();
			}

			// The ping phase runs outside _lock. A connection's entry is found by IP; a connection
			// whose IP has no _ClientInfos entry throws KeyNotFoundException, which the last catch
			// prints, and that connection gets no ping this round.
			var clients = _Server.ListClients();
			foreach (ClientMetadata client in clients)
			{
				try
				{
					ClientInfo info = _ClientInfos[GetIPPortData(client.IpPort).Item1];
					var now = DateTime.Now;
					// LastPing is stamped before the send, in local ticks, so it records when the
					// server pinged rather than when the client answered; seat liveness is tracked
					// separately through pongs.
					info.LastPing = now.Ticks;
					await _Server.SendAsync(client.Guid, MESSAGE_TYPE.MESSAGE_Ping.ToString());
				}
				catch (System.IO.IOException ioEx)
				{
					// Network connection issue - likely client disconnected
					Console2.WriteLine("[d] Ping failed to client " + client.IpPort + " - client likely disconnected: " + ioEx.Message);
					// Don't modify client info here, let ClientDisconnected handle it
				}
				catch (System.Net.Sockets.SocketException socketEx) when (socketEx.ErrorCode == 10053 || socketEx.ErrorCode == 10054 || socketEx.ErrorCode == 10060)
				{
					// Network socket issue - client disconnected
					// 10053 = Connection aborted, 10054 = Connection reset, 10060 = Connection timeout
					Console2.WriteLine($"[d] Ping failed to client {client.IpPort} - normal disconnect (error {socketEx.ErrorCode})");
				}
				catch (Exception e)
				{
					Console2.WriteLine(e.Message);
				}
			}

			// The broadcast after each tick refreshes every client's view of seat and connection
			// counts.
			SendServerInfoToAll();
		}

		/// <summary>
		/// Reverse lookup of the id for an IP: returns the first id whose stored IP matches, or an
		/// empty string when none does. With ids X and Y both on one IP, the one returned depends
		/// on dictionary enumeration order.
		/// </summary>
		private string GetMACAddressFromIP(string ip)
		{
			// Linear scan over every id ever mapped.
			foreach (string key in _MAC2IPTable.Keys)
			{
				if (_MAC2IPTable[key] == ip)
				{
					return key;
				}
			}

			// The empty result makes SendLicenseToClient stop early and makes ReleaseLicense
			// return false.
			return "";
		}

		/// <summary>
		/// Grants or confirms a seat under _lock. ActivatedLicense must be non-null. A current
		/// holder gets true without using another seat; a new id gets a seat only while
		/// ActivatedQuantity is below TotalQuantity. Example: with 5 seats and 5 in use, a new id
		/// gets false while each of the five holders still gets true.
		/// </summary>
		private bool GrantLicense(string clientId)
		{
			lock (_lock)
			{
				// Checked before the holder test, so once the license leaves the Activated state
				// even existing holders get false.
				if (LManager.Instance.ActivatedLicense.LicenseStatus != LICENSE_STATUS.Activated)
					return false;
				// A repeat request from a holder changes neither the counter nor the record.
				if (_activeClients.ContainsKey(clientId)) return true;
				if (LManager.Instance.ActivatedQuantity < LManager.Instance.TotalQuantity)
				{
					try
					{
						// The counter is raised before the record is added; both stay inside
						// _lock, so the next capacity check sees the new count.
						LManager.Instance.IncreaseAvailableLicenses();
						var now = DateTime.UtcNow;
						var record = new TimeSerialRecord() { LastDateTime = now, Serial = clientId };
						_activeClients.TryAdd(clientId, record);
						// Save to database
						_userDb?.SaveActiveClient(clientId, record.Serial, record.LastDateTime);
						return true;
					}
					catch (Exception e)
					{
						Console2.WriteLine(e.Message);
					}
				}

				// Reached when the pool is full or an exception was printed.
				return false;
			}
		}

		/// <summary>
		/// The same capacity test GrantLicense uses, taken under _lock, without reserving a seat.
		/// </summary>
		private bool IsAvailableLicese()
		{
			lock (_lock)
			{
				return LManager.Instance.ActivatedQuantity < LManager.Instance.TotalQuantity ? true : false;
			}
		}

		/// <summary>
		/// Frees a seat only if the id holds one, so a second release of the same id, or the empty
		/// id from a failed IP lookup, returns false and leaves the counter alone.
		/// </summary>
		private bool ReleaseLicense(string clientId)
		{
			lock (_lock)
			{
				try
				{
					// The removal and the counter change happen under _lock, matching
					// GrantLicense.
					if (_activeClients.TryRemove(clientId, out TimeSerialRecord oldRecord))
					{
						LManager.Instance.DecreaseAvailableLicenses();
						// Remove from database
						_userDb?.RemoveActiveClient(clientId);
						return true;
					}
				}
				catch (Exception e)
				{
					Console2.WriteLine(e.Message);
				}

				return false;
			}
		}

		private (string, string) GetIPPortData(string IpPort)
		{
			if (IpPort == null || IpPort.Length == 0 || !IpPort.Contains(":"))
				return ("", "");

			var result = IpPort.Split(':');
			return (result[0], result[1]);
		}

		/// <summary>
		/// Prints seat usage in colour. Nothing is printed without a license; an activated license
		/// prints the totals in cyan; any other state prints the totals and the status name, in
		/// dark red for Expired and in dark yellow otherwise.
		/// </summary>
		private void PrintQuantityInfo()
		{
			if (LManager.Instance.ActivatedLicense != null)
			{
				if (LManager.Instance.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Activated)
				{
					var Msg = "Total Quantity: " + LManager.Instance.ActivatedLicense.Quantity.ToString() + Environment.NewLine;
					Msg += $"In Use {LManager.Instance.ActivatedQuantity} of {LManager.Instance.ActivatedLicense.Quantity}";

					System.Console.ForegroundColor = ConsoleColor.Cyan;
					Console2.WriteLine(Msg);
					System.Console.ResetColor();
				}
				else
				{
					// Non-activated states: totals plus the status name.
					var Msg = "Total Quantity: " + LManager.Instance.ActivatedLicense.Quantity.ToString() + Environment.NewLine;
					Msg += "License Status: " + LManager.Instance.ActivatedLicense.LicenseStatus + Environment.NewLine;
					// An Ended license also prints the in-use count.
					if (LManager.Instance.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Ended)
					{
						Msg += $"In Use {LManager.Instance.ActivatedQuantity} of {LManager.Instance.ActivatedLicense.Quantity} on Older Version";
					}

					if (LManager.Instance.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Activated)
					{
						System.Console.ForegroundColor = ConsoleColor.Cyan;
					}
					else if (LManager.Instance.ActivatedLicense.LicenseStatus == LICENSE_STATUS.Expired)
					{
						System.Console.ForegroundColor = ConsoleColor.DarkRed;
					}
					else
					{
						System.Console.ForegroundColor = ConsoleColor.DarkYellow;
					}

					Console2.WriteLine(Msg);
					System.Console.ResetColor();
				}
			}
		}

		// __________________EVENTS______________________
		private void ExceptionEncountered(object sender, ExceptionEventArgs e)
		{
			// Library exceptions go to the server log file rather than the console.
			ServerUtils.ServerLogWrite(Helper.LogEventType.Error, e.Exception.ToString());
		}

		/// <summary>
		/// Sends a message to the logged-in admin host. It does nothing when no admin login has
		/// succeeded yet or that host has no connection; failures are printed.
		/// </summary>
		private async void SendMsgToAdmin(String msg, Dictionary<string, object> metadata)
		{
			// An empty _AdminClient means no admin has logged in.
			if (_AdminClient != "")
			{
				try
				{
					// Matches on IP alone, so if several connections come from the admin host, the
					// first listed one receives the message.
					var targetClient = _Server.ListClients().Where(x => GetIPPortData(x.IpPort).Item1 == _AdminClient).FirstOrDefault();
					if (targetClient != null)
						await _Server.SendAsync(targetClient.Guid, msg, metadata);
				}
				catch (Exception ex)
				{
					Console2.WriteLine(ex.Message);
				}
			}
		}

		/// <summary>
		/// Broadcasts seat totals and a client list to each connection. The list is rebuilt for
		/// each recipient by GetClientInfos, and a 'No' entry is added for the recipient if it is
		/// missing from it. Each send has its own try, so one failing client does not stop the
		/// rest.
		/// </summary>
		private async void SendServerInfoToAll()
		{
			var clients = _Server.ListClients();
			foreach (var client in clients)
			{
				try
				{
					var ip = client.IpPort;
					// Rebuilding inside the loop means N connections cause N list builds, each
					// reflecting any seat changes made while earlier sends were awaited.
					List<ClientInfo> infos = GetClientInfos();

					// A client with an empty IpPort is not added to its own list.
					if (ip.Length > 0)
					{
						var client_info = infos.Where(x => x.IpPort == ip).FirstOrDefault();
						if (client_info == null)
							infos.Add(new ClientInfo() { IpPort = ip, LastConnect = DateTime.Now.Ticks, LastPing = DateTime.Now.Ticks, HasLicense = "No" });
						else
						{
							client_info.IpPort = ip;
							client_info.LastPing = DateTime.Now.Ticks;
						}
					}

					// The payload reads ActivatedLicense.Quantity, so nothing is sent until a
					// license is loaded.
					if (client != null && LManager.Instance.ActivatedLicense != null)
						await _Server.SendAsync(client.Guid, MESSAGE_TYPE.MESSAGE_Server_Info_Data.ToString(), new Dictionary<string, object>()
					{
						{ "Available", LManager.Instance.ActivatedLicense.Quantity },
						{ "InUse", LManager.Instance.ActivatedQuantity },
						{ "Connections", _Server.ListClients().Count() },
						{ "Clients", infos }
					});
				}
				catch (Exception e)
				{
					Console2.WriteLine(e.Message);
				}
			}
		}

		/// <summary>
		/// Asks the system arp table for the MAC of an IP and returns the first MAC-shaped text in
		/// the output, or '0' when there is none or the process fails. On macOS arp is run from an
		/// absolute path; elsewhere it is found through PATH.
		/// </summary>
		private string GetMACFromArp(string ip)
		{
			try
			{
				var process = new Process();
				if (Utils.IsMacOS())
				{
					process.StartInfo.FileName = "/usr/sbin/arp";
				}
				else
				{
					process.StartInfo.FileName = "arp";
				}
				
				// ArgumentList passes -a and the IP as separate arguments, so no quoting is
				// involved.
				process.StartInfo.ArgumentList.Add("-a");
				process.StartInfo.ArgumentList.Add(ip);
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.Start();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// Six pairs of hex digits separated by '-' or ':', which matches both dash and
				// colon output formats.
				Match m = Regex.Match(output, @"([\da-fA-F]{2}[-:]){5}[\da-fA-F]{2}");
				return m.Success ? m.Value : "0";
			}
			catch (Exception e)
			{
				Console2.WriteLine(e.Message);
				return "0";
			}
		}

		/// <summary>
		/// Records or refreshes the entry for the new connection's host, then broadcasts. No seat
		/// is granted here; that waits for MESSAGE_License_Request.
		/// </summary>
		private void ClientConnected(object sender, ConnectionEventArgs args)
		{
			// Replies in MessageReceived that go to _LastGuid now target this connection until
			// another event changes it.
			_LastGuid = args.Client.Guid;
			Console2.WriteLine("Client connected: " + args.Client.ToString());
			try
			{
				// The key is the IP alone; an IpPort without a colon would yield '' and key the
				// entry by the empty string.
				var ip = GetIPPortData(args.Client.IpPort).Item1;
				// A reconnect from a known host reuses the entry and overwrites its IpPort with
				// the new port, so the entry then describes the latest connection from that IP.
				if (_ClientInfos.ContainsKey(ip))
				{
					_ClientInfos[ip].IpPort = args.Client.IpPort;
					_ClientInfos[ip].LastConnect = DateTime.Now.Ticks;
					_ClientInfos[ip].LastPing = DateTime.Now.Ticks;
				}
				else
				{
					_ClientInfos[ip] = new ClientInfo()
					{
						IpPort = args.Client.IpPort,
						LastConnect = DateTime.Now.Ticks,
						LastPing = DateTime.Now.Ticks
					};
				}
			}
			catch (Exception e)
			{
				Console2.WriteLine(e.Message);
			}

			// The broadcast lets every client, the new one included, see the updated connection
			// count.
			SendServerInfoToAll();
		}

		/// <summary>
		/// Frees the seat of whichever id GetMACAddressFromIP returns for the departing IP, then
		/// prints and broadcasts. The id-to-IP mapping stays, so the host can be resolved again
		/// later.
		/// </summary>
		private void ClientDisconnected(object sender, DisconnectionEventArgs args)
		{
			try
			{
				Console2.WriteLine("Client disconnected: " + args.Client.ToString() + ": " + args.Reason.ToString());

				var ip = GetIPPortData(args.Client.IpPort).Item1;
				var mac = GetMACAddressFromIP(ip);
				if (ReleaseLicense(mac))
				{
					Console2.WriteLine("-------" + args.Client.IpPort + " released the License!-------");
				}

				PrintQuantityInfo();
				SendServerInfoToAll();
			}
			catch (Exception e)
			{
				Console2.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// Builds one ClientInfo per live connection. Times fall back to DateTime.MinValue.Ticks,
		/// which is 0, when the host has no entry, and HasLicense is 'Yes' only when the IP
		/// resolves to an id that holds a seat.
		/// </summary>
		List<ClientInfo> GetClientInfos()
		{
			var clients = _Server.ListClients();
			List<ClientInfo> infos = new List<ClientInfo>();

			foreach (ClientMetadata client in clients)
			{
				try
				{
					var item = GetIPPortData(client.IpPort);
					long ping_time = DateTime.MinValue.Ticks;
					if (_ClientInfos.ContainsKey(item.Item1))
						ping_time = _ClientInfos[item.Item1].LastPing;
					long connect_time = DateTime.MinValue.Ticks;
					if (_ClientInfos.ContainsKey(item.Item1))
						connect_time = _ClientInfos[item.Item1].LastConnect;

					var mac = GetMACAddressFromIP(item.Item1);
					bool hasLicense = false;

					// An IP with no mapped id cannot be matched to a seat, so HasLicense stays
					// false.
					if (mac.Length > 0)
					{
						hasLicense = _activeClients.ContainsKey(mac);
					}

					infos.Add(new ClientInfo()
					{
						IpPort = client.IpPort, HasLicense = hasLicense ? "Yes" : "No", LastConnect = connect_time, LastPing = ping_time
					});
				}
				catch (Exception e)
				{
					Console2.WriteLine(e.Message);
				}
			}

			return infos;
		}

		/// <summary>
		/// Pushes license data to connected clients. The first pass targets seat holders through
		/// their mapped IP; the second sends to every connection and can also grant seats to mapped
		/// hosts, since SendLicenseToClient goes through GrantLicense. Connected holders are sent
		/// to in both passes, and GrantLicense's repeat rule keeps the count unchanged.
		/// </summary>
		public async void SendLicenseToClients()
		{
			var clients = _Server.ListClients();

			foreach (var client in _activeClients)
			{
				// Indexer lookup: for this line to succeed, every seat holder needs an entry in
				// _MAC2IPTable.
				var ip = _MAC2IPTable[client.Key];
				var target_client = clients.Where(x => GetIPPortData(x.IpPort).Item1 == ip).FirstOrDefault();
				if (target_client != null)
					await SendLicenseToClient(target_client.Guid, GetIPPortData(target_client.IpPort).Item1);
			}

			// The second pass covers every connection, holders included.
			foreach (var client in clients)
			{
				await SendLicenseToClient(client.Guid, GetIPPortData(client.IpPort).Item1);
			}
		}

		/// <summary>
		/// Sends the full license to one connection after resolving its IP to an id and granting or
		/// confirming a seat. It returns false when the IP has no id, no seat is granted or
		/// anything throws, and otherwise returns the result of SendAsync. A non-empty licStatus
		/// replaces the license's own status in the payload.
		/// </summary>
		public async Task<bool> SendLicenseToClient(Guid guid, string ip, String licStatus = "")
		{
			try
			{
				// The id is recovered from the IP because the connection itself carries no id.
				var clientID = GetMACAddressFromIP(ip);
				if (clientID.Length == 0) return false;

				// A refused grant ends here without any message to the client.
				if (!GrantLicense(clientID))
					return false;

				// The payload matches the License_Request reply, without the permission and
				// offline settings.
				var newLicense = LManager.Instance.ActivatedLicense;
				return await _Server.SendAsync(guid, MESSAGE_TYPE.MESSAGE_License_Info.ToString(),
				new Dictionary<string, object> {
					{ "Type", newLicense.GetType().Name },
					{ "Version", newLicense.Version.ToString() },
					{ "UserName", newLicense.UserName },
					{ "LicenseName", newLicense.LicenseName },
					{ "DeviceType", newLicense.DeviceType.ToString() },
					{ "DeviceSerial", newLicense.DeviceSerial },
					{ "Email", newLicense.Email },
					{ "Key", newLicense.Key },
					{ "Os", newLicense.Os },
					{ "UserID", newLicense.UserID },
					{ "SubscriptionType", newLicense.SubscriptionType.ToString() },
					{ "Certification", newLicense.Certification },
					{ "License_Key", newLicense.License_Key },
					{ "SubscriptionEnd", newLicense.SubscriptionEnd.ToString("yyyy-MM-dd") },
					{ "ServerAddOn", newLicense.ServerAddOn },
					{ "Notes", newLicense.Notes },
					{ "SearchString", newLicense.SearchString },
					{ "LicenseStatus", licStatus == "" ? newLicense.LicenseStatus : licStatus},
					{"Tag", newLicense.Tag},
					{"IsOffline", newLicense.IsOffline}
				});
			}
			catch (Exception e)
			{
				Console2.WriteLine(e.Message);
				return false;
			}
		}

		/// <summary>
		/// Entry point for every client message: the UTF-8 body is a MESSAGE_TYPE name and the
		/// parameters come in the metadata. License, admin and sync messages are handled inline;
		/// the rest go to Handle methods that are awaited.
		/// </summary>
		private async void MessageReceived(object sender, MessageReceivedEventArgs args)
		{
			// Both reply targets are set before any await, so the reply goes to this message's
			// sender.
			_LastGuid = args.Client.Guid;
			_ReplyGuid.Value = args.Client.Guid;
			if (args.Data != null)
			{
				var ipPort = GetIPPortData(args.Client.IpPort);
				// The body is compared with the enum names by exact, case-sensitive string
				// equality.
				var msg = System.Text.Encoding.UTF8.GetString(args.Data);
				// A pong refreshes its seat's LastDateTime in memory and in the database, which
				// keeps CheckClientHealth from releasing it. A pong without metadata, without an
				// 'id', or from an id with no seat changes nothing.
				if (msg == MESSAGE_TYPE.MESSAGE_Pong.ToString())
				{
					var metadata = args.Metadata;
					if (metadata != null)
						lock (_lock)
						{
							// A missing 'id' key or a null value gives null and skips the update.
							var id = metadata.TryGetValue("id", out var idValue) ? idValue?.ToString() : null;
							if (id != null && _activeClients.ContainsKey(id))
							{
								var now = DateTime.UtcNow;
								_activeClients[id].LastDateTime = now;
								// Update LastActivity in database
								_userDb?.UpdateClientLastActivity(id, now);
							}
						}
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Admin_Login.ToString())
				{
					// Lets the logged-in admin host replace the stored admin name and password. It
					// is accepted with status 200 only from the IP saved in _AdminClient, so
					// MESSAGE_Login_Request must first have succeeded from that host; any other
					// sender gets 400.
					try
					{
						var metadata = args.Metadata;
						if (metadata != null && ipPort.Item1 == _AdminClient)
						{
							// Values are stored and saved through ServerOptions at once; the next
							// MESSAGE_Login_Request compares against them.
							ServerOptions.Instance.MainOption.AdminName = metadata["UserName"].ToString();
							ServerOptions.Instance.MainOption.AdminPassword = metadata["Password"].ToString();
							ServerOptions.Instance.SaveMainOption();
							await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.MESSAGE_Admin_Login_Response.ToString(),
								new Dictionary<string, object> { { "status", 200 } });
						}
						else
						{
							await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.MESSAGE_Admin_Login_Response.ToString(),
								new Dictionary<string, object> { { "status", 400 } });
						}
					}
					catch (Exception ex)
					{
						Console2.WriteLine(ex.Message);
					}
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Sync_License.ToString())
				{
					// Runs in the background, and its result goes to the admin connection rather
					// than the sender.
					OnSyncLicense();
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Data_To_Server.ToString())
				{
					// Replies to the sender with status 200 and the license and client summary,
					// including IsOffline; no metadata is read. ServerInfo is the local IP plus
					// the fixed port 9000.
					try
					{
						var clients = _Server.ListClients();
						var serverLic = LManager.Instance.ActivatedLicense;
						await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.MESSAGE_Data_To_Client.ToString(), new Dictionary<string, object>
						{
							{ "status", 200 },
							{ "ServerInfo", Utils.GetLocalIPAddress2() + ":9000" },
							{ "UserID", serverLic.UserID },
							{ "UserName", serverLic.UserName },
							{ "UserEmail", serverLic.Email },
							{ "LicID", serverLic.LicenseID },
							{ "LicVersion", serverLic.Version.ToString() },
							{ "LicSubscription", serverLic.SubscriptionType.ToString() },
							{ "LicEndDate", serverLic.SubscriptionEndString },
							{ "ServerAddOn", serverLic.ServerAddOn.ToString() },
							{ "Quantity", serverLic.Quantity },
							{ "LicType", serverLic.DeviceType.ToString() },
							{ "LicStatus", serverLic.LicenseStatus },
							{ "Available", LManager.Instance.ActivatedLicense.Quantity },
							{ "InUse", LManager.Instance.ActivatedQuantity },
							{ "IsOffline", serverLic.IsOffline.ToString() },
							{ "Connections", clients.Count() },
							{ "Clients", GetClientInfos() }
						});
					}
					catch (Exception ex)
					{
						Console2.WriteLine(ex.Message);
					}
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Login_Request.ToString())
				{
					// Admin console login against the name and password in ServerOptions. Success
					// replies 200 with license and client details and records the sender's IP as
					// _AdminClient; a mismatch replies 201; no metadata replies 404. Every path
					// without an exception ends with a broadcast.
					try
					{
						var metadata = args.Metadata;
						if (metadata != null)
						{
							var userName = metadata["UserName"].ToString();
							var password = metadata["Password"].ToString();
							// Both strings must match exactly, with ordinal, case-sensitive
							// equality.
							if (ServerOptions.Instance.MainOption.AdminName == userName &&
							    ServerOptions.Instance.MainOption.AdminPassword == password)
							{
								var clients = _Server.ListClients();
								var serverLic = LManager.Instance.ActivatedLicense;
								await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.MESSAGE_Login_Response.ToString(), new Dictionary<string, object>
								{
									{ "status", 200 },
									{ "ServerInfo", Utils.GetLocalIPAddress2() + ":9000" },
									{ "UserID", serverLic.UserID },
									{ "UserName", serverLic.UserName },
									{ "UserEmail", serverLic.Email },
									{ "LicID", serverLic.LicenseID },
									{ "LicVersion", serverLic.Version.ToString() },
									{ "LicSubscription", serverLic.SubscriptionType.ToString() },
									{ "LicEndDate", serverLic.SubscriptionEndString },
									{ "ServerAddOn", serverLic.ServerAddOn.ToString() },
									{ "Quantity", serverLic.Quantity },
									{ "LicType", serverLic.DeviceType.ToString() },
									{ "LicStatus", serverLic.LicenseStatus },
									{ "Available", LManager.Instance.ActivatedLicense.Quantity },
									{ "InUse", LManager.Instance.ActivatedQuantity },
									{ "Connections", clients.Count() },
									{ "Clients", GetClientInfos() }
								});
								System.Console.ForegroundColor = ConsoleColor.White;
								Console2.WriteLine("Adminstrator Logged In Successfully!", false);
								System.Console.ResetColor();
								// Set after the reply; later MESSAGE_Admin_Login messages and
								// SendMsgToAdmin rely on this IP.
								_AdminClient = GetIPPortData(args.Client.IpPort).Item1;
							}
							else
							{
								// Status 201 here means the credentials did not match.
								await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.MESSAGE_Login_Response.ToString(),
									new Dictionary<string, object> { { "status", 201 } });
								System.Console.ForegroundColor = ConsoleColor.Red;
								Console2.WriteLine("No Matched User Name/Password!", false);
								System.Console.ResetColor();
							}
						}
						else
						{
							// Status 404 here means the request carried no metadata.
							await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.MESSAGE_Login_Response.ToString(),
								new Dictionary<string, object> { { "status", 404 } });
							System.Console.ForegroundColor = ConsoleColor.Red;
							Console2.WriteLine("Requested Admin LogIn But No Found Metadata!", false);
							System.Console.ResetColor();
						}

						// The broadcast runs after success or failure, so every client gets fresh
						// totals.
						SendServerInfoToAll();
					}
					catch (Exception ex)
					{
						Console2.WriteLine(ex.Message);
					}
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_License_Request.ToString())
				{
					// License request: it rejects a request without metadata or id, records the
					// id-to-IP mapping, then answers in one of three ways. With no activated
					// license the reply is MESSAGE_License_Unavailable with a LAN device serial; a
					// granted or confirmed seat gets the license with its real status; a full pool
					// gets the license with status QTYUSED. Example: with all 5 seats in use, new
					// id X gets QTYUSED while holder Y asking again gets the real status.
					try
					{
						var metadata = args.Metadata;
						// Null metadata gets MESSAGE_License_Unavailable with no fields, then the
						// method returns.
						if (metadata == null)
						{
							await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.MESSAGE_License_Unavailable.ToString());
							System.Console.ForegroundColor = ConsoleColor.Red;
							Console2.WriteLine(ipPort.ToString() + " requested a License, but there is No MAC Info", false);
							System.Console.ResetColor();
							PrintQuantityInfo();
							return;
						}

						// An empty id is rejected the same way as missing metadata.
						var id = metadata["id"].ToString();
						if (id == null || id.Length == 0)
						{
							await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.MESSAGE_License_Unavailable.ToString());
							System.Console.ForegroundColor = ConsoleColor.Red;
							Console2.WriteLine(ipPort.ToString() + " requested a License, but the is No MAC Info", false);
							System.Console.ResetColor();
							PrintQuantityInfo();
							return;
						}

						// The mapping is stored before the license check, so even a refused client
						// can later be found by IP. A repeat request from a new IP replaces the
						// old IP for that id.
						_MAC2IPTable[id] = ipPort.Item1;
						// Persist MAC-IP mapping to database
						_userDb?.SaveMacIpMapping(id, ipPort.Item1);
						// A null or non-activated license is handled before GrantLicense, which
						// needs a non-null license.
						if (LManager.Instance.ActivatedLicense == null ||
						    LManager.Instance.ActivatedLicense.LicenseStatus != LICENSE_STATUS.Activated)
						{
							// The serial is 'LAN_' plus LManager's _cpu_id and the machine name,
							// joined by ':'.
							await _Server.SendAsync(_LastGuid, MESSAGE_TYPE.MESSAGE_License_Unavailable.ToString(),
								new Dictionary<string, object>
								{
									{ "DeviceSerial", "LAN_" + LManager.Instance._cpu_id + ":" + Environment.MachineName }
								});
							System.Console.ForegroundColor = ConsoleColor.Red;
							Console2.WriteLine(ipPort.ToString() + " requested a License, but none are available currently.", false);
							System.Console.ResetColor();
							PrintQuantityInfo();
						}
						else if (GrantLicense(id))
						{
							// Same fields as SendLicenseToClient plus the permission and offline
							// settings; TeamsAddonEnabled uses the same comparison as
							// IsTeamsAddonEnabled.
							var newLicense = LManager.Instance.ActivatedLicense;
							await _Server.SendAsync(_LastGuid,
								MESSAGE_TYPE.MESSAGE_License_Info.ToString(),
								new Dictionary<string, object> {
								{ "Type", newLicense.GetType().Name },
								{ "Version", newLicense.Version.ToString() },
								{ "UserName", newLicense.UserName },
								{ "LicenseName", newLicense.LicenseName },
								{ "DeviceType", newLicense.DeviceType.ToString() },
								{ "DeviceSerial", newLicense.DeviceSerial },
								{ "Email", newLicense.Email },
								{ "Key", newLicense.Key },
								{ "Os", newLicense.Os },
								{ "UserID", newLicense.UserID },
								{ "SubscriptionType", newLicense.SubscriptionType.ToString() },
								{ "Certification", newLicense.Certification },
								{ "License_Key", newLicense.License_Key },
								{ "SubscriptionEnd", newLicense.SubscriptionEnd.ToString("yyyy-MM-dd") },
								{ "ServerAddOn", newLicense.ServerAddOn },
								{ "Notes", newLicense.Notes },
								{ "SearchString", newLicense.SearchString },
								{ "LicenseStatus", newLicense.LicenseStatus },
								{ "Tag", newLicense.Tag },
								{ "IsOffline", newLicense.IsOffline},
								// Permission system configuration
								{ "PermissionsEnabled", ServerOptions.Instance.MainOption.PermissionsEnabled },
								{ "DisablePasswordChanging", ServerOptions.Instance.MainOption.DisablePasswordChanging },
								{ "TeamsAddonEnabled", newLicense.ServerAddOn >= SERVER_ADDON.NTS2026 },
								// Server offline configuration overrides
								{ "ServerOfflineOverride", ServerOptions.Instance.MainOption.ServerOfflineOverride },
								{ "ClientsOfflineOverride", ServerOptions.Instance.MainOption.ClientsOfflineOverride}
							});
							// The success log, the totals and the broadcast follow the reply.
							Console2.WriteLine("-------" + ipPort.ToString() + " granted a License-------");
							PrintQuantityInfo();
							SendServerInfoToAll();
						}
						else
						{
							// A refusal still sends the full license payload, with LicenseStatus
							// set to QTYUSED, which marks a full pool rather than an unavailable
							// license.
							var newLicense = LManager.Instance.ActivatedLicense;
							await _Server.SendAsync(_LastGuid,
								MESSAGE_TYPE.MESSAGE_License_Info.ToString(),
								new Dictionary<string, object> {
								{ "Type", newLicense.GetType().Name },
								{ "Version", newLicense.Version.ToString() },
								{ "UserName", newLicense.UserName },
								{ "LicenseName", newLicense.LicenseName },
								{ "DeviceType", newLicense.DeviceType.ToString() },
								{ "DeviceSerial", newLicense.DeviceSerial },
								{ "Email", newLicense.Email },
								{ "Key", newLicense.Key },
								{ "Os", newLicense.Os },
								{ "UserID", newLicense.UserID },
								{ "SubscriptionType", newLicense.SubscriptionType.ToString() },
								{ "Certification", newLicense.Certification },
								{ "License_Key", newLicense.License_Key },
								{ "SubscriptionEnd", newLicense.SubscriptionEnd.ToString("yyyy-MM-dd") },
								{ "ServerAddOn", newLicense.ServerAddOn },
								{ "Notes", newLicense.Notes },
								{ "SearchString", newLicense.SearchString },
								{ "LicenseStatus", LICENSE_STATUS.QTYUSED },
								{ "Tag", newLicense.Tag },
								{ "IsOffline", newLicense.IsOffline},
								// Permission system configuration
								{ "PermissionsEnabled", ServerOptions.Instance.MainOption.PermissionsEnabled },
								{ "DisablePasswordChanging", ServerOptions.Instance.MainOption.DisablePasswordChanging },
								{ "TeamsAddonEnabled", newLicense.ServerAddOn >= SERVER_ADDON.NTS2026 },
								// Server offline configuration overrides
								{ "ServerOfflineOverride", ServerOptions.Instance.MainOption.ServerOfflineOverride },
								{ "ClientsOfflineOverride", ServerOptions.Instance.MainOption.ClientsOfflineOverride}
							});
							System.Console.ForegroundColor = ConsoleColor.Red;
							Console2.WriteLine(ipPort.ToString() + " Requsted a License, but NONE are Available License Currently");
							System.Console.ResetColor();
							PrintQuantityInfo();
							SendServerInfoToAll();
						}
					}
					catch (Exception ex)
					{
						Console2.WriteLine(ex.Message);
					}
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Release_License.ToString())
				{
					try
					{
						// The id to release is found from the sender's IP rather than from
						// metadata: it is the id GetMACAddressFromIP returns for this host.
						var mac = GetMACAddressFromIP(ipPort.Item1);
						if (ReleaseLicense(mac))
						{
							Console2.WriteLine("-------" + ipPort.ToString() + " Release a License-------");
						}

						PrintQuantityInfo();
						SendServerInfoToAll();
					}
					catch (Exception e)
					{
						Console2.WriteLine(e.Message);
					}
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_User_Login.ToString())
				{
					// From here each handler is awaited within this call, so SendResponse reads
					// the _ReplyGuid value set on entry.
					await HandleUserLogin(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_User_Logout.ToString())
				{
					await HandleUserLogout(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Session_Reconnect.ToString())
				{
					await HandleSessionReconnect(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Change_My_Password.ToString())
				{
					await HandleChangeMyPassword(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Create_User.ToString())
				{
					await HandleCreateUser(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Update_User.ToString())
				{
					await HandleUpdateUser(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Delete_User.ToString())
				{
					await HandleDeleteUser(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_List_Users.ToString())
				{
					await HandleListUsers(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Change_User_Password.ToString())
				{
					await HandleChangeUserPassword(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Create_Team.ToString())
				{
					await HandleCreateTeam(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Update_Team.ToString())
				{
					await HandleUpdateTeam(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Delete_Team.ToString())
				{
					await HandleDeleteTeam(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_List_Teams.ToString())
				{
					await HandleListTeams(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Add_User_To_Team.ToString())
				{
					await HandleAddUserToTeam(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Remove_User_From_Team.ToString())
				{
					await HandleRemoveUserFromTeam(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Toggle_Permissions.ToString())
				{
					await HandleTogglePermissions(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Toggle_Password_Changing.ToString())
				{
					await HandleTogglePasswordChanging(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Set_Server_Offline.ToString())
				{
					await HandleSetServerOffline(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Set_Clients_Offline.ToString())
				{
					await HandleSetClientsOffline(args);
				}
				// Shared Database Operations
				else if (msg == MESSAGE_TYPE.MESSAGE_Get_Next_Port.ToString())
				{
					// The shared-database handlers use _userDbLock for their database work.
					await HandleGetNextPort(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Register_Database.ToString())
				{
					await HandleRegisterDatabase(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Unregister_Database.ToString())
				{
					await HandleUnregisterDatabase(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_List_Shared_Databases.ToString())
				{
					await HandleListSharedDatabases(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Update_Database_IP.ToString())
				{
					await HandleUpdateDatabaseIP(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database.ToString())
				{
					await HandleAssignTeamToDatabase(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_Remove_Team_From_Database.ToString())
				{
					await HandleRemoveTeamFromDatabase(args);
				}
				else if (msg == MESSAGE_TYPE.MESSAGE_List_Database_Teams.ToString())
				{
					await HandleListDatabaseTeams(args);
				}
			}
		}

		/// <summary>
		/// Posts the license id, device serial and key as a form to a fixed licensing endpoint and
		/// acts on the numeric 'status' in the JSON reply. 314 stores the returned key, user id and
		/// machine name and rewrites the license file (true); 200 fills in user id and machine name
		/// only when UserID is empty (true) and otherwise returns false; 312 and 333 return false.
		/// Any other status, and any failure, returns (false, 0, ...).
		/// </summary>
		public (bool, int,string) CheckUpdateLicense(elvezo.License.License license)
		{
			var url = "https://licensing.example/trial-license/check";

			var values = new List<KeyValuePair<string, string>>()
				{
					new KeyValuePair<string, string>("license_id", license.LicenseID),
					new KeyValuePair<string, string>("serial", license.DeviceSerial),
					new KeyValuePair<string, string>("license_key", license.License_Key)
				};

			try
			{
				// A new HttpClient is made per call; the calls block on .Result, so this method
				// runs synchronously on its caller's thread.
				var handler = new HttpClientHandler();
				var client = new HttpClient(handler);
				var postData = client.PostAsync(url, new FormUrlEncodedContent(values));
				// A non-success HTTP status throws HttpRequestException here, which the matching
				// catch below prints; a failure inside PostAsync arrives wrapped in
				// AggregateException and lands in the general catch.
				postData.Result.EnsureSuccessStatusCode();
				var resultString = postData.Result.Content.ReadAsStringAsync().Result;
				try
				{
					var result = JObject.Parse(resultString);
					// A missing 'status' or a body that is not JSON throws; the inner catch prints
					// it and the method falls through to the final error return.
					var status = (int)result.GetValue("status");
					// Above situation, Get License Key and UserID
					if (status == 314)
					{
						

						// For status 314 the 'result' field carries the new license key, which is
						// stored and written with the license file.
						var license_key = (string)result.GetValue("result");
						var userid = (string)result.GetValue("userid");
						license.UserID = userid;
						license.MachineName = (string)result.GetValue("machine_name");
						license.License_Key = license_key;
						license.WriteLicenseInfo(license.LicensePath, license_key);
						return (true,status, "The current license was updated successfully.");
					}

					if (status == 312)
						return (false, status, " The current license is not exist the License Database.");

					if (status == 200)
					{
						// For status 200 the license is rewritten only when it has no UserID yet;
						// UserID and machine name then come from the reply.
						if (string.IsNullOrEmpty(license.UserID))
						{
							var userid = (string)result.GetValue("userid");
							license.UserID = userid;
							license.MachineName = (string)result.GetValue("machine_name");
							license.WriteLicenseInfo(license.LicensePath, license.License_Key);
							return (true,status, "The current license is not updated.");
						}
						else
							return (false, status, "The current license is not updated.");
					}

					if (status == 333)
						return (false,status, "The current license was changed, but can NOT be updated.");
				}
				catch (Exception excep)
				{
					Console2.WriteLine(excep.Message);
				}
			}
			catch (HttpRequestException httpRequestException)
			{
				Console2.WriteLine(httpRequestException.Message);
			}
			catch (Exception exception)
			{
				Console2.WriteLine(exception.Message);
			}

			// Reached for unknown status values, caught exceptions and JSON problems alike.
			return (false,0, "Error Found. Please re-try.");
		}

		/// <summary>
		/// Refreshes the active license off the message thread on RxApp.TaskpoolScheduler and
		/// reports to the admin connection. USB and HID licenses need their device present and go
		/// through CheckUpdateLicense, reloading on success; cloud licenses rescan and reload;
		/// other license types get no reply.
		/// </summary>
		private void OnSyncLicense()
		{
			Scheduler.Schedule(RxApp.TaskpoolScheduler, () =>
			{
				try
				{
					var license = LManager.Instance.ActivatedLicense;
					// A null ActivatedLicense throws here, the catch prints it and no reply is
					// sent.
					if (license.DeviceType == DEVICE_TYPE.USB || license.DeviceType == DEVICE_TYPE.HID)
					{
						// Status 0 tells the admin to insert the device; CheckUpdateLicense is not
						// called.
						if (license.LicenseStatus == LICENSE_STATUS.DeviceMissing)
						{
							SendMsgToAdmin(MESSAGE_TYPE.MESSAGE_Sync_License_Response.ToString(), new Dictionary<string, object>
							{
								{"status", 0},
								{"message", "Please insert the compatible device first!"},
							});
						}
						else
						{
							// RefreshLicense runs only after a true result, and both true cases
							// have rewritten the license file.
							var result = CheckUpdateLicense(LManager.Instance.ActivatedLicense);
							if(result.Item1)
								LManager.Instance.RefreshLicense();
							SendMsgToAdmin(MESSAGE_TYPE.MESSAGE_Sync_License_Response.ToString(), new Dictionary<string, object>
							{
								{"status", result.Item2},
								{"message", result.Item3},
							});
						}
					}
					else if (license is CloudLicense || license is ChildCloudLicense)
					{
						// Scan is called on the concrete type, then the license is reloaded; this
						// reply carries a message but no status.
						if(license is CloudLicense cloudLicense)
							cloudLicense.Scan();
						else if(license is ChildCloudLicense childLicense)
							childLicense.Scan();
						
						LManager.Instance.RefreshLicense();
						SendMsgToAdmin(MESSAGE_TYPE.MESSAGE_Sync_License_Response.ToString(), new Dictionary<string, object>
						{
							 {"message", "Completed the License Syncing!"},
						});
					}
				}
				catch (Exception exception)
				{
					Console2.WriteLine(exception.Message);
				}
			});
		}
		

		private void ServerStarted(object sender, EventArgs args)
		{
			Console2.WriteLine("Server started");
		}

		private void ServerStopped(object sender, EventArgs args)
		{
			Console2.WriteLine("Server stopped");
		}

		/// <summary>
		/// Answers any synchronous request with IsOnline 'Okay' and updates _LastGuid on the way.
		/// </summary>
		private async Task<SyncResponse> SyncRequestReceived(SyncRequest req)
		{
			// Task.Run moves the work onto a thread-pool task, whose result is awaited and
			// returned.
			return await Task.Run(() =>
			{
				try
				{
					_LastGuid = req.Client.Guid;
					Console2.WriteLine("Synchronous request received from " + req.Client.ToString() + ": ");

					var dict = new Dictionary<string, object>();
					dict.Add("IsOnline", "Okay");
					return new SyncResponse(req, dict, "Here is your response!");
				}
				catch (Exception e)
				{
					Console2.WriteLine(e.Message);
				}

				// Null is returned only after the catch has printed an error.
				return null;
			});
		}

		/// <summary>
		/// Only Info entries from the TCP library reach the console; the severity name is padded to
		/// 9 characters, giving lines like '[Info     ] text'.
		/// </summary>
		private void Logger(Severity sev, string msg)
		{
			if (sev == Severity.Info)
				Console2.WriteLine("[" + sev.ToString().PadRight(9) + "] " + msg);
		}

        #endregion

        #region Permission-System-Methods

        /// <summary>
        /// Check if the installed license has the Teams Add-On enabled
        /// Required for user/team management and database sharing functionality
        /// </summary>
        private bool IsTeamsAddonEnabled()
        {
            // Enum >= compares underlying values, so SERVER_ADDON.NTS2026 and every member with a
            // larger value count as having the add-on; no license means no add-on.
            var license = LManager.Instance.ActivatedLicense;
            if (license == null) return false;
            return license.ServerAddOn >= SERVER_ADDON.NTS2026;
        }

        /// <summary>
        /// Send teams-addon-required response when feature is locked
        /// </summary>
        private async Task SendTeamsAddonRequiredResponse(MESSAGE_TYPE responseType)
        {
            // Replies 403 to the current sender and logs in yellow; each caller returns right
            // after.
            await SendResponse(responseType, 403, "Teams Addon required");
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console2.WriteLine($"Teams Addon required - request denied");
            Console.ResetColor();
        }

        /// <summary>
        /// Handle user login request
        /// </summary>
        private async Task HandleUserLogin(MessageReceivedEventArgs args)
        {
            // Login flow: add-on gate, username and password required, active user lookup,
            // password hash check, then a new session with a generated token and the user's team
            // names. Unknown user, inactive user and wrong password all get the same 401 text.
            try
            {
                // The add-on gate comes first, so without the add-on even valid credentials get
                // 403.
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_User_Login_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_User_Login_Response, 400, "Missing metadata");
                    return;
                }

                // The MAC and IP stored with the session come from the client's metadata, not from
                // the connection.
                var username = metadata["Username"]?.ToString();
                var password = metadata["Password"]?.ToString();
                var macAddress = metadata["MACAddress"]?.ToString();
                var ipAddress = metadata["IPAddress"]?.ToString();
                // True only when the key exists and parses as true; bool.TryParse ignores case.
                // The value is echoed back in the reply.
                var isAutoLogin = metadata.ContainsKey("IsAutoLogin") && 
                    bool.TryParse(metadata["IsAutoLogin"]?.ToString(), out bool autoLogin) && autoLogin;

                // Null values from metadata also land here, since ?.ToString() turns them into
                // null.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_User_Login_Response, 400, "Missing username or password");
                    return;
                }

                var user = _userDb.GetUserByUsername(username);

                if (user == null || !user.IsActive)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_User_Login_Response, 401, "Invalid username or password");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine($"Failed login attempt for user: {username}");
                    Console.ResetColor();
                    return;
                }

                // Verify password
                if (!PasswordHelper.VerifyPassword(password, user.PasswordHash))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_User_Login_Response, 401, "Invalid username or password");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine($"Failed login attempt for user: {username} (wrong password)");
                    Console.ResetColor();
                    return;
                }

                // Create session
                var session = new UserSession
                {
                    UserId = user.Id,
                    SessionToken = PasswordHelper.GenerateSessionToken(),
                    MACAddress = macAddress,
                    IPAddress = ipAddress
                };
                // The session is stored before the reply, so the token the client receives can
                // already be looked up by other requests.
                _userDb.CreateSession(session);
                _userDb.UpdateLastLogin(user.Id);

                // Get user teams
                var teams = _userDb.GetUserTeams(user.Id);
                // Team names are joined with ', ', so Sales and Ops give 'Sales, Ops'; a user in
                // no team gets an empty string.
                var teamNames = string.Join(", ", teams.Select(t => t.TeamName));

                // Send success response
                await _Server.SendAsync(_ReplyGuid.Value, MESSAGE_TYPE.MESSAGE_User_Login_Response.ToString(), new Dictionary<string, object>
                {
                    { "Status", 200 },
                    { "Message", "Login successful" },
                    { "SessionToken", session.SessionToken },
                    { "UserId", user.Id },
                    { "Username", user.Username },
                    { "Email", user.Email ?? "" },
                    { "PermissionLevel", user.PermissionLevel },
                    { "Teams", teamNames },
                    { "IsAutoLogin", isAutoLogin }
                });

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"User logged in: {username} (Permission: {user.PermissionLevel})");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleUserLogin error: {ex.Message}");
                // Error replies include the exception message.
                await SendResponse(MESSAGE_TYPE.MESSAGE_User_Login_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle user logout request
        /// </summary>
        private async Task HandleUserLogout(MessageReceivedEventArgs args)
        {
            // Ends a session by token. There is no add-on gate here, so logout works without the
            // Teams add-on. It replies 200 once InvalidateSession returns.
            try
            {
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_User_Logout_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();

                if (string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_User_Logout_Response, 400, "Missing session token");
                    return;
                }

                _userDb.InvalidateSession(sessionToken);

                await SendResponse(MESSAGE_TYPE.MESSAGE_User_Logout_Response, 200, "Logout successful");

                Console.ForegroundColor = ConsoleColor.White;
                Console2.WriteLine($"User logged out");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleUserLogout error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_User_Logout_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle session reconnection
        /// </summary>
        private async Task HandleSessionReconnect(MessageReceivedEventArgs args)
        {
            // Resumes a session by token: the session must exist and be active, its activity time
            // is refreshed, and the owning user must still exist and be active; otherwise the
            // session is invalidated and 401 returned. On success the reply carries the same user
            // fields as login, with no new token.
            try
            {
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Session_Reconnect_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();

                if (string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Session_Reconnect_Response, 400, "Missing session token");
                    return;
                }

                // A missing or inactive session gets 401 before the user is looked up.
                var session = _userDb.GetSessionByToken(sessionToken);
                if (session == null || !session.IsActive)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Session_Reconnect_Response, 401, "Invalid or expired session");
                    return;
                }

                // Activity is refreshed before the user check, so it is also refreshed for a
                // session that is invalidated below.
                _userDb.UpdateSessionActivity(sessionToken);

                var user = _userDb.GetUserById(session.UserId);
                if (user == null || !user.IsActive)
                {
                    // The session of a removed or disabled user is invalidated, so it cannot be
                    // resumed again.
                    _userDb.InvalidateSession(sessionToken);
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Session_Reconnect_Response, 401, "User no longer active");
                    return;
                }

                var teams = _userDb.GetUserTeams(user.Id);
                var teamNames = string.Join(", ", teams.Select(t => t.TeamName));

                await _Server.SendAsync(_ReplyGuid.Value, MESSAGE_TYPE.MESSAGE_Session_Reconnect_Response.ToString(), new Dictionary<string, object>
                {
                    { "Status", 200 },
                    { "Message", "Session reconnected" },
                    { "UserId", user.Id },
                    { "Username", user.Username },
                    { "Email", user.Email ?? "" },
                    { "PermissionLevel", user.PermissionLevel },
                    { "Teams", teamNames }
                });

                Console.ForegroundColor = ConsoleColor.Cyan;
                Console2.WriteLine($"Session reconnected: {user.Username}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleSessionReconnect error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Session_Reconnect_Response, 500, $"Server error: {ex.Message}");
            }
        }

		/// <summary>
		/// Handle self-service password change (any logged-in user, always allowed)
		/// </summary>
		private async Task HandleChangeMyPassword(MessageReceivedEventArgs args)
		{
			// Self-service password change: it needs a valid active session, an active user and
			// the correct current password, then hashes and stores the new one. Neither the
			// DisablePasswordChanging option nor the add-on gate is read here, and existing
			// sessions stay valid.
			try
			{
				var metadata = args.Metadata;
				if (metadata == null)
				{
					await SendResponse(MESSAGE_TYPE.MESSAGE_Change_My_Password_Response, 400, "Missing metadata");
					return;
				}

				var sessionToken = metadata["SessionToken"]?.ToString();
				var currentPassword = metadata["CurrentPassword"]?.ToString();
				var newPassword = metadata["NewPassword"]?.ToString();

				// The token is checked before the passwords, so a missing token gets its own 400
				// message.
				if (string.IsNullOrEmpty(sessionToken))
				{
					await SendResponse(MESSAGE_TYPE.MESSAGE_Change_My_Password_Response, 400, "Missing session token");
					return;
				}
				if (string.IsNullOrEmpty(currentPassword) || string.IsNullOrEmpty(newPassword))
				{
					await SendResponse(MESSAGE_TYPE.MESSAGE_Change_My_Password_Response, 400, "Current password and new password are required");
					return;
				}

				var session = _userDb.GetSessionByToken(sessionToken);
				if (session == null || !session.IsActive)
				{
					await SendResponse(MESSAGE_TYPE.MESSAGE_Change_My_Password_Response, 401, "Invalid or expired session");
					return;
				}

				var user = _userDb.GetUserById(session.UserId);
				if (user == null || !user.IsActive)
				{
					await SendResponse(MESSAGE_TYPE.MESSAGE_Change_My_Password_Response, 401, "User not found or inactive");
					return;
				}

				// Verify current password before allowing the change
				if (!PasswordHelper.VerifyPassword(currentPassword, user.PasswordHash))
				{
					// A wrong current password replies 403, kept apart from the 401 used for
					// session problems.
					await SendResponse(MESSAGE_TYPE.MESSAGE_Change_My_Password_Response, 403, "Current password is incorrect");
					Console.ForegroundColor = ConsoleColor.Yellow;
					Console2.WriteLine($"Failed password change attempt for user: {user.Username}");
					Console.ResetColor();
					return;
				}

				// Hash new password and save
				var passwordHash = PasswordHelper.HashPassword(newPassword);
				// Stored as a hash from PasswordHelper.HashPassword; the plain text is not kept.
				_userDb.UpdateUserPassword(user.Id, passwordHash);

				await SendResponse(MESSAGE_TYPE.MESSAGE_Change_My_Password_Response, 200, "Password changed successfully");

				Console.ForegroundColor = ConsoleColor.Green;
				Console2.WriteLine($"Password changed for user: {user.Username}");
				Console.ResetColor();
			}
			catch (Exception ex)
			{
				Console2.WriteLine($"HandleChangeMyPassword error: {ex.Message}");
				await SendResponse(MESSAGE_TYPE.MESSAGE_Change_My_Password_Response, 500, $"Server error: {ex.Message}");
			}
		}

		/// <summary>
        /// Handle create user request
        /// </summary>
        private async Task HandleCreateUser(MessageReceivedEventArgs args)
        {
            // Admin-only creation: checks the session, parses PermissionLevel, requires username
            // and password, rejects a taken username with 409, stores the hashed password with
            // CanImport set, then adds any TeamIds. PermissionLevel is parsed before the username
            // check, so a non-numeric level ends in 500 even when other fields are missing.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Create_User_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Create_User_Response, 400, "Missing metadata");
                    return;
                }

                // The admin check runs before any other field is read.
                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Create_User_Response, 403, "Permission denied - Admin only");
                    return;
                }

                var username = metadata["Username"]?.ToString();
                var password = metadata["Password"]?.ToString();
                var email = metadata["Email"]?.ToString();
                var permissionLevel = int.Parse(metadata["PermissionLevel"].ToString());

                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Create_User_Response, 400, "Username and password required");
                    return;
                }

                // Check if username already exists
                if (_userDb.GetUserByUsername(username) != null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Create_User_Response, 409, "Username already exists");
                    return;
                }

                // Hashed before storage, as in the password-change handlers.
                var passwordHash = PasswordHelper.HashPassword(password);
                var user = new User
                {
                    Username = username,
                    PasswordHash = passwordHash,
                    Email = email,
                    PermissionLevel = permissionLevel,
                    CanImport = true
                };

                // The returned id is used for the team links and sent back as UserId.
                long userId = _userDb.CreateUser(user);

                // Assign to teams if specified
                if (metadata.ContainsKey("TeamIds"))
                {
                    // Team assignment is skipped when the key is absent or its value is empty.
                    var teamIdsJson = metadata["TeamIds"]?.ToString();
                    if (!string.IsNullOrEmpty(teamIdsJson))
                    {
                        // TeamIds is a JSON array string such as '[1,4]', which adds the new user
                        // to teams 1 and 4; the ids are not checked against existing teams here.
                        var teamIds = JsonConvert.DeserializeObject<List<long>>(teamIdsJson);
                        foreach (var teamId in teamIds)
                        {
                            _userDb.AddUserToTeam(userId, teamId);
                        }
                    }
                }

                await SendResponse(MESSAGE_TYPE.MESSAGE_Create_User_Response, 200, "User created successfully", new Dictionary<string, object>
                {
                    { "UserId", userId }
                });

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"User created: {username} (Permission: {permissionLevel})");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleCreateUser error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Create_User_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle update user request
        /// </summary>
        private async Task HandleUpdateUser(MessageReceivedEventArgs args)
        {
            // Admin-only update of username, email and permission level. Username is optional and
            // changes only when it is non-blank and free, else 409; Email and PermissionLevel are
            // taken as sent, so a null Email clears the stored one.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Update_User_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Update_User_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Update_User_Response, 403, "Permission denied - Admin only");
                    return;
                }

                // UserId and PermissionLevel go through long.Parse and int.Parse; text that does
                // not parse ends in 500.
                var userId = long.Parse(metadata["UserId"].ToString());
                // Null when Username is absent, which keeps the current name.
                var username = metadata.ContainsKey("Username") ? metadata["Username"]?.ToString() : null;
                var email = metadata["Email"]?.ToString();
                var permissionLevel = int.Parse(metadata["PermissionLevel"].ToString());

                var user = _userDb.GetUserById(userId);
                if (user == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Update_User_Response, 404, "User not found");
                    return;
                }

                // Check if the sessionToken belongs to the user being updated and is trying to change their own permissions
                var currentSession = _userDb.GetSessionByToken(sessionToken);
                // Self-demotion guard: an admin editing their own record cannot go below level 3.
                // Example: the admin with id 7 sending UserId 7 and level 2 gets 403, while level
                // 3 goes through.
                if (currentSession != null && currentSession.UserId == userId)
                {
                    // Prevent users from removing their own admin permissions
                    if (permissionLevel < 3) // Trying to change their own permission level below 3
                    {
                        await SendResponse(MESSAGE_TYPE.MESSAGE_Update_User_Response, 403, "Cannot demote your own admin account");
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console2.WriteLine($"User {user.Username} attempted to demote their own admin account");
                        Console.ResetColor();
                        return;
                    }
                }

				// Check for duplicate username if username changed
				if (!string.IsNullOrWhiteSpace(username) && username != user.Username)
				{
					// The duplicate check runs only when the name actually changes, so resending
					// the current name is accepted.
					var existingUser = _userDb.GetUserByUsername(username);
					if (existingUser != null)
					{
						await SendResponse(MESSAGE_TYPE.MESSAGE_Update_User_Response, 409, $"Username '{username}' already exists");
						return;
					}
					user.Username = username;
				}
				// Email and level are written whether or not the username changed.
				user.Email = email;
                user.PermissionLevel = permissionLevel;
                _userDb.UpdateUser(user);

                await SendResponse(MESSAGE_TYPE.MESSAGE_Update_User_Response, 200, "User updated successfully");

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"User updated: {user.Username}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleUpdateUser error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Update_User_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle delete user request
        /// </summary>
        private async Task HandleDeleteUser(MessageReceivedEventArgs args)
        {
            // Admin-only deletion of another user; the requester's own account gets 400 and an
            // unknown id 404.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Delete_User_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_User_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_User_Response, 403, "Permission denied - Admin only");
                    return;
                }

                var userId = long.Parse(metadata["UserId"].ToString());

                var user = _userDb.GetUserById(userId);
                if (user == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_User_Response, 404, "User not found");
                    return;
                }

                // Prevent deleting self
                var currentSession = _userDb.GetSessionByToken(sessionToken);
                // The requester's own user id is found through their session token.
                if (currentSession != null && currentSession.UserId == userId)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_User_Response, 400, "Cannot delete your own account");
                    return;
                }

                // The name is kept before the delete for the log line.
                var username = user.Username;
                _userDb.DeleteUser(userId);

                await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_User_Response, 200, "User deleted successfully");

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console2.WriteLine($"User deleted: {username}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleDeleteUser error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_User_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle list users request
        /// </summary>
        private async Task HandleListUsers(MessageReceivedEventArgs args)
        {
            // Admin-only list of every user with numeric level, level name (0 Reader up to 3
            // Admin, anything else 'Unknown') and joined team names. The list travels as one JSON
            // string in 'Users', so clients must deserialize it.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_List_Users_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_List_Users_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_List_Users_Response, 403, "Permission denied - Admin only");
                    return;
                }

                // Team names are fetched with one query per user.
                var users = _userDb.GetAllUsers();
                var userList = new List<Dictionary<string, object>>();

                foreach (var u in users)
                {
                    var teams = _userDb.GetUserTeams(u.Id);
                    var teamNames = string.Join(", ", teams.Select(t => t.TeamName));

                    var permissionText = u.PermissionLevel switch
                    {
                        0 => "Reader",
                        1 => "Editor",
                        2 => "Curator",
                        3 => "Admin",
                        _ => "Unknown"
                    };

                    userList.Add(new Dictionary<string, object>
                    {
                        { "UserId", u.Id },
                        { "Username", u.Username },
                        { "Email", u.Email ?? "" },
                        { "Permission", permissionText },
                        { "PermissionLevel", u.PermissionLevel },
                        { "Teams", teamNames }
                    });
                }

                // Built by hand with the same Status and Message keys that SendResponse uses.
                await _Server.SendAsync(_ReplyGuid.Value, MESSAGE_TYPE.MESSAGE_List_Users_Response.ToString(), new Dictionary<string, object>
                {
                    { "Status", 200 },
                    { "Message", "Users retrieved successfully" },
                    { "Users", Newtonsoft.Json.JsonConvert.SerializeObject(userList) }
                });
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleListUsers error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_List_Users_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle change user password request
        /// </summary>
        private async Task HandleChangeUserPassword(MessageReceivedEventArgs args)
        {
            // Admin reset of another user's password, with no add-on gate. All of the target's
            // sessions are invalidated afterwards, so that user must log in again.
            try
            {
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Change_User_Password_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Change_User_Password_Response, 403, "Permission denied - Admin only");
                    return;
                }

                var userId = long.Parse(metadata["UserId"].ToString());
                var newPassword = metadata["NewPassword"]?.ToString();

                if (string.IsNullOrEmpty(newPassword))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Change_User_Password_Response, 400, "New password required");
                    return;
                }

                var user = _userDb.GetUserById(userId);
                if (user == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Change_User_Password_Response, 404, "User not found");
                    return;
                }

                var passwordHash = PasswordHelper.HashPassword(newPassword);
                _userDb.UpdateUserPassword(userId, passwordHash);

                // Invalidate all user sessions
                _userDb.InvalidateAllUserSessions(userId);

                await SendResponse(MESSAGE_TYPE.MESSAGE_Change_User_Password_Response, 200, "Password changed successfully");

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"Password changed for user: {user.Username}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleChangeUserPassword error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Change_User_Password_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle list teams request
        /// </summary>
        private async Task HandleListTeams(MessageReceivedEventArgs args)
        {
            // Lists every team with member count and creation time in 'yyyy-MM-dd HH:mm:ss'. Only
            // the add-on gate applies; no session or metadata is read. The teams go out as one
            // JSON string.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_List_Teams_Response); return; }
                var teams = _userDb.GetAllTeams();
                var teamList = new List<object>();

                foreach (var team in teams)
                {
                    // Member count is queried once per team.
                    var memberCount = _userDb.GetTeamMemberCount(team.Id);
                    teamList.Add(new
                    {
                        TeamId = team.Id,
                        TeamName = team.TeamName,
                        DefaultPermissionLevel = team.DefaultPermissionLevel,
                        MemberCount = memberCount,
                        CreatedDate = team.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }

                var teamsJson = JsonConvert.SerializeObject(teamList);

                await SendResponse(MESSAGE_TYPE.MESSAGE_List_Teams_Response, 200, "Success", new Dictionary<string, object>
                {
                    { "Teams", teamsJson }
                });

                Console2.WriteLine($"Sent {teamList.Count} teams to client");
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleListTeams error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_List_Teams_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle create team request
        /// </summary>
        private async Task HandleCreateTeam(MessageReceivedEventArgs args)
        {
            // Admin-only team creation; the name must be non-empty and unused, else 409, and
            // DefaultCanImport is set. DefaultPermissionLevel is parsed before the name check, so
            // a bad level ends in 500.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Create_Team_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Create_Team_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Create_Team_Response, 403, "Permission denied - Admin only");
                    return;
                }

                var teamName = metadata["TeamName"]?.ToString();
                var defaultPermissionLevel = int.Parse(metadata["DefaultPermissionLevel"].ToString());

                if (string.IsNullOrEmpty(teamName))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Create_Team_Response, 400, "Team name required");
                    return;
                }

                // Name uniqueness is checked through GetTeamByName before the insert.
                var existingTeam = _userDb.GetTeamByName(teamName);
                if (existingTeam != null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Create_Team_Response, 409, "Team already exists");
                    return;
                }

                var team = new Team
                {
                    TeamName = teamName,
                    DefaultPermissionLevel = defaultPermissionLevel,
                    DefaultCanImport = true
                };

                long teamId = _userDb.CreateTeam(team);

                await SendResponse(MESSAGE_TYPE.MESSAGE_Create_Team_Response, 200, "Team created successfully", new Dictionary<string, object>
                {
                    { "TeamId", teamId }
                });

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"Team created: {teamName}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleCreateTeam error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Create_Team_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle update team request
        /// </summary>
        private async Task HandleUpdateTeam(MessageReceivedEventArgs args)
        {
            // Admin-only rename of a team; DefaultPermissionLevel changes only when its key is
            // sent.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Update_Team_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Update_Team_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Update_Team_Response, 403, "Permission denied - Admin only");
                    return;
                }

                // TeamId goes through long.Parse; text that does not parse ends in 500.
                var teamId = long.Parse(metadata["TeamId"].ToString());
                var teamName = metadata["TeamName"]?.ToString();

                if (string.IsNullOrEmpty(teamName))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Update_Team_Response, 400, "Team name required");
                    return;
                }

                var team = _userDb.GetTeamById(teamId);
                if (team == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Update_Team_Response, 404, "Team not found");
                    return;
                }

                team.TeamName = teamName;

                if (metadata.ContainsKey("DefaultPermissionLevel"))
                {
                    team.DefaultPermissionLevel = int.Parse(metadata["DefaultPermissionLevel"].ToString());
                }

                _userDb.UpdateTeam(team);

                await SendResponse(MESSAGE_TYPE.MESSAGE_Update_Team_Response, 200, "Team updated successfully");

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"Team updated: {teamName}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleUpdateTeam error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Update_Team_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle delete team request
        /// </summary>
        private async Task HandleDeleteTeam(MessageReceivedEventArgs args)
        {
            // Admin-only delete by id; an unknown team gets 404.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Delete_Team_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_Team_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_Team_Response, 403, "Permission denied - Admin only");
                    return;
                }

                var teamId = long.Parse(metadata["TeamId"].ToString());

                var team = _userDb.GetTeamById(teamId);
                if (team == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_Team_Response, 404, "Team not found");
                    return;
                }

                var teamName = team.TeamName;
                // The name is captured first for the log line, since the team is gone afterwards.
                _userDb.DeleteTeam(teamId);

                await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_Team_Response, 200, "Team deleted successfully");

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console2.WriteLine($"Team deleted: {teamName}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleDeleteTeam error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Delete_Team_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle toggle permissions request
        /// </summary>
        private async Task HandleTogglePermissions(MessageReceivedEventArgs args)
        {
            // Switches the permission-system flag. An admin session is needed only when turning it
            // off while it is on; turning it on, or sending off while it is already off, needs
            // none. The flag is saved and echoed back.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Toggle_Permissions_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Toggle_Permissions_Response, 400, "Missing metadata");
                    return;
                }

                // bool.Parse accepts 'true' or 'false' in any case; other text throws and becomes
                // a 500.
                var enabled = bool.Parse(metadata["Enabled"].ToString());

                // Validate admin session for disabling (enabling is allowed without session on launch)
                if (ServerOptions.Instance.MainOption.PermissionsEnabled && !enabled)
                {
                    // The session is read only on the on-to-off path.
                    var sessionToken = metadata["SessionToken"]?.ToString();
                    if (!await ValidateAdminSession(sessionToken))
                    {
                        await SendResponse(MESSAGE_TYPE.MESSAGE_Toggle_Permissions_Response, 403, "Permission denied - Admin only");
                        return;
                    }
                }

                // Persisted through SaveMainOption at once, and sent to clients in later license
                // replies.
                ServerOptions.Instance.MainOption.PermissionsEnabled = enabled;
                ServerOptions.Instance.SaveMainOption();

                await SendResponse(MESSAGE_TYPE.MESSAGE_Toggle_Permissions_Response, 200,
                    enabled ? "User permissions enabled" : "User permissions disabled",
                    new Dictionary<string, object>
                    {
                        { "PermissionsEnabled", enabled }
                    });

                Console.ForegroundColor = enabled ? ConsoleColor.Green : ConsoleColor.Yellow;
                Console2.WriteLine($"Permission system {(enabled ? "ENABLED" : "DISABLED")}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleTogglePermissions error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Toggle_Permissions_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle toggle password changing request
        /// </summary>
        private async Task HandleTogglePasswordChanging(MessageReceivedEventArgs args)
        {
            // Admin-only switch for DisablePasswordChanging; the value is stored, echoed back and
            // included in license replies.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Toggle_Password_Changing_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Toggle_Password_Changing_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Toggle_Password_Changing_Response, 403, "Permission denied - Admin only");
                    return;
                }

                // bool.Parse; non-boolean text ends in 500.
                var disabled = bool.Parse(metadata["Disabled"].ToString());

                ServerOptions.Instance.MainOption.DisablePasswordChanging = disabled;
                ServerOptions.Instance.SaveMainOption();

                await SendResponse(MESSAGE_TYPE.MESSAGE_Toggle_Password_Changing_Response, 200,
                    disabled ? "Password changing disabled for non-Admin users" : "Password changing enabled for all users",
                    new Dictionary<string, object>
                    {
                        { "DisablePasswordChanging", disabled }
                    });

                Console.ForegroundColor = disabled ? ConsoleColor.Yellow : ConsoleColor.Green;
                Console2.WriteLine($"Password changing for non-Admin users {(disabled ? "DISABLED" : "ENABLED")}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleTogglePasswordChanging error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Toggle_Password_Changing_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle set server offline mode request
        /// </summary>
        private async Task HandleSetServerOffline(MessageReceivedEventArgs args)
        {
            // Admin-only, and only the false direction is accepted: a request to go offline gets
            // 403 and changes nothing.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Set_Server_Offline_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Set_Server_Offline_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Set_Server_Offline_Response, 403, "Permission denied - Admin only");
                    return;
                }

                var offline = bool.Parse(metadata["Offline"].ToString());

                if (offline)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Set_Server_Offline_Response, 403,
                        "Cannot enable server offline mode. This can only be enabled in the license by ElveZo Support.");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine("Blocked attempt to enable server offline mode via client");
                    Console.ResetColor();
                    return;
                }

                // Toggle connection checks: reset stored value so next startup fetches from license
                ServerOptions.Instance.MainOption.ServerOfflineOverride = false;
                ServerOptions.Instance.SaveMainOption();

                await SendResponse(MESSAGE_TYPE.MESSAGE_Set_Server_Offline_Response, 200,
                    "Server internet checks enabled (overriding license setting)",
                    new Dictionary<string, object>
                    {
                        { "ServerOfflineOverride", false }
                    });

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"Server offline override set to FALSE (internet checks enabled)");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleSetServerOffline error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Set_Server_Offline_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle set clients offline mode request
        /// </summary>
        private async Task HandleSetClientsOffline(MessageReceivedEventArgs args)
        {
            // Admin-only; stores either value of ClientsOfflineOverride and echoes it back.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Set_Clients_Offline_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Set_Clients_Offline_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Set_Clients_Offline_Response, 403, "Permission denied - Admin only");
                    return;
                }

                var offline = bool.Parse(metadata["Offline"].ToString());

                ServerOptions.Instance.MainOption.ClientsOfflineOverride = offline;
                ServerOptions.Instance.SaveMainOption();

                var message = offline
                    ? "Clients offline mode enabled (overriding license setting)"
                    : "Clients offline mode disabled (overriding license setting)";

                await SendResponse(MESSAGE_TYPE.MESSAGE_Set_Clients_Offline_Response, 200, message,
                    new Dictionary<string, object>
                    {
                        { "ClientsOfflineOverride", offline }
                    });

                Console.ForegroundColor = offline ? ConsoleColor.Yellow : ConsoleColor.Green;
                Console2.WriteLine($"Clients offline override set to {offline.ToString().ToUpper()}");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleSetClientsOffline error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Set_Clients_Offline_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Validate that a session token belongs to an active admin user
        /// </summary>
        private async Task<bool> ValidateAdminSession(string sessionToken)
        {
            // Admin check used by the Handle methods: a non-empty token for an active session
            // whose user is active and has level exactly 3. Any exception reads as false, so
            // callers reply 403 rather than 500 on database errors.
            if (string.IsNullOrEmpty(sessionToken)) return false;

            try
            {
                // An inactive session fails the check even when the token exists.
                var session = _userDb.GetSessionByToken(sessionToken);
                if (session == null || !session.IsActive) return false;

                var user = _userDb.GetUserById(session.UserId);
                if (user == null || !user.IsActive) return false;

                return user.PermissionLevel == 3; // PERMISSION_ADMIN
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Handle add user to team request
        /// </summary>
        private async Task HandleAddUserToTeam(MessageReceivedEventArgs args)
        {
            // Admin-only; ids are read with TryParse, so bad ids get 400 instead of the 500 that
            // Parse causes in other handlers. The user and the team must both exist before they
            // are linked.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Add_User_To_Team_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Add_User_To_Team_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Add_User_To_Team_Response, 403, "Admin permission required");
                    return;
                }

                if (!long.TryParse(metadata["UserId"]?.ToString(), out long userId))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Add_User_To_Team_Response, 400, "Invalid UserId");
                    return;
                }

                if (!long.TryParse(metadata["TeamId"]?.ToString(), out long teamId))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Add_User_To_Team_Response, 400, "Invalid TeamId");
                    return;
                }

                var user = _userDb.GetUserById(userId);
                if (user == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Add_User_To_Team_Response, 404, "User not found");
                    return;
                }

                var team = _userDb.GetTeamById(teamId);
                if (team == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Add_User_To_Team_Response, 404, "Team not found");
                    return;
                }

                _userDb.AddUserToTeam(userId, teamId);

                await SendResponse(MESSAGE_TYPE.MESSAGE_Add_User_To_Team_Response, 200, $"User '{user.Username}' added to team '{team.TeamName}' successfully");

                Console.ForegroundColor = ConsoleColor.Green;
                Console2.WriteLine($"User '{user.Username}' added to team '{team.TeamName}'");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleAddUserToTeam error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Add_User_To_Team_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle remove user from team request
        /// </summary>
        private async Task HandleRemoveUserFromTeam(MessageReceivedEventArgs args)
        {
            // Mirror of HandleAddUserToTeam that removes the link after the same checks.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Remove_User_From_Team_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_User_From_Team_Response, 400, "Missing metadata");
                    return;
                }

                var sessionToken = metadata["SessionToken"]?.ToString();
                if (!await ValidateAdminSession(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_User_From_Team_Response, 403, "Admin permission required");
                    return;
                }

                if (!long.TryParse(metadata["UserId"]?.ToString(), out long userId))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_User_From_Team_Response, 400, "Invalid UserId");
                    return;
                }

                if (!long.TryParse(metadata["TeamId"]?.ToString(), out long teamId))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_User_From_Team_Response, 400, "Invalid TeamId");
                    return;
                }

                var user = _userDb.GetUserById(userId);
                if (user == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_User_From_Team_Response, 404, "User not found");
                    return;
                }

                var team = _userDb.GetTeamById(teamId);
                if (team == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_User_From_Team_Response, 404, "Team not found");
                    return;
                }

                // Both ids were checked to exist before the unlink.
                _userDb.RemoveUserFromTeam(userId, teamId);

                await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_User_From_Team_Response, 200, $"User '{user.Username}' removed from team '{team.TeamName}' successfully");

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console2.WriteLine($"User '{user.Username}' removed from team '{team.TeamName}'");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleRemoveUserFromTeam error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_User_From_Team_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Send permission response to client
        /// </summary>
        private async Task SendResponse(MESSAGE_TYPE messageType, int status, string message, Dictionary<string, object>? additionalData = null)
        {
            // Builds the standard reply: Status and Message first, then the extra keys. Extra keys
            // are assigned by indexer, so one named Status or Message replaces the standard value.
            // The reply goes to _ReplyGuid.Value, the sender of the message being handled.
            var response = new Dictionary<string, object>
            {
                { "Status", status },
                { "Message", message }
            };

            if (additionalData != null)
            {
                foreach (var kvp in additionalData)
                {
                    response[kvp.Key] = kvp.Value;
                }
            }

            await _Server.SendAsync(_ReplyGuid.Value, messageType.ToString(), response);
        }

        #endregion

        #region Shared-Database-Methods

        /// <summary>
        /// Handle get next available port for database sharing
        /// </summary>
        private async Task HandleGetNextPort(MessageReceivedEventArgs args)
        {
            // Asks the database for the next free sharing port, where -1 means none in 9000-9100
            // and gets 503. Only the add-on gate applies; no session is read.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Get_Next_Port_Response); return; }
                int nextPort;
                // The port lookup holds _userDbLock, like the other shared-database handlers.
                lock (_userDbLock)
                {
                    nextPort = _userDb.GetNextAvailablePort();
                }

                if (nextPort == -1)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Get_Next_Port_Response, 503, "No ports available in range 9000-9100");
                    return;
                }

                var responseMetadata = new Dictionary<string, object>
                {
                    { "Port", nextPort }
                };

                await SendResponse(MESSAGE_TYPE.MESSAGE_Get_Next_Port_Response, 200, "Port assigned", responseMetadata);
                Console2.WriteLine($"Assigned port {nextPort} for database sharing");
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleGetNextPort error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Get_Next_Port_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle database registration
        /// </summary>
        private async Task HandleRegisterDatabase(MessageReceivedEventArgs args)
        {
            // Registers or re-registers a shared database hosted by the sender, taking the host IP
            // from the connection rather than metadata. Outcomes: 401 for no session, 403 below
            // level 2, 403 for a re-register by someone who is neither owner nor admin, 200 for an
            // update of an existing record, 409 for a taken port, 201 for a new record.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Register_Database_Response); return; }
                var metadata = args.Metadata;
                // All four keys must be present; their values are read below without further null
                // checks.
                if (metadata == null || !metadata.ContainsKey("DatabaseUUID") ||
                    !metadata.ContainsKey("DatabaseName") || !metadata.ContainsKey("Port") ||
                    !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Register_Database_Response, 400, "Missing required fields");
                    return;
                }

                string databaseUUID = metadata["DatabaseUUID"].ToString();
                string databaseName = metadata["DatabaseName"].ToString();
                // A non-numeric Port throws FormatException and ends in the 500 reply.
                int port = Convert.ToInt32(metadata["Port"]?.ToString() ?? "0");
                string sessionToken = metadata["SessionToken"].ToString();

                // Get client IP from Client.IpPort
                string clientIP = GetIPPortData(args.Client.IpPort).Item1;

                // Reply values are gathered inside the lock and sent after it, because await
                // cannot appear inside a lock body.
                int responseStatus = 0;
                string responseMessage = "";
                Dictionary<string, object>? responseData = null;
                string? logMessage = null;

                lock (_userDbLock)
                {
                    // Validate session and get user
                    var session = _userDb.GetSessionByToken(sessionToken);
                    var user = session != null ? _userDb.GetUserById(session.UserId) : null;
                    if (session == null)
                    {
                        responseStatus = 401;
                        responseMessage = "Invalid session";
                    }
                    else if (user == null || user.PermissionLevel < 2)
                    {
                        responseStatus = 403;
                        responseMessage = "Curator or higher permission required to share databases";
                    }
                    else
                    {
                        // Check if database already registered
                        var existing = _userDb.GetSharedDatabaseByUUID(databaseUUID);
                        // The existing-record branch comes before the port check, so
                        // re-registering a database on the port it already holds is not refused as
                        // a conflict. Example: a level 2 owner moving to another host gets 200
                        // with HostIP updated.
                        if (existing != null && existing.CreatedByUserId != user.Id && user.PermissionLevel < 3)
                        {
                            responseStatus = 403;
                            responseMessage = "Only the owner or admin can re-register this database";
                        }
                        else if (existing != null)
                        {
                            // Update IP if different
                            existing.HostIP = clientIP ?? "unknown";
                            // Re-registration also reactivates a record that
                            // HandleUnregisterDatabase deactivated.
                            existing.Port = port;
                            existing.IsActive = true;
                            _userDb.UpdateSharedDatabase(existing);

                            responseStatus = 200;
                            responseMessage = "Database re-registered";
                            responseData = new Dictionary<string, object> { { "DatabaseId", existing.Id } };
                            logMessage = $"Database '{databaseName}' re-registered by {user.Username} at {clientIP}:{port}";
                        }
                        // Check if port in use
                        else if (_userDb.IsPortInUse(port))
                        {
                            responseStatus = 409;
                            responseMessage = "Port already in use";
                        }
                        else
                        {
                            // Create new shared database record
                            var newDb = new SharedDatabase
                            {
                                DatabaseUUID = databaseUUID,
                                DatabaseName = databaseName,
                                HostIP = clientIP ?? "unknown",
                                Port = port,
                                CreatedByUserId = user.Id,
                                IsActive = true
                            };

                            // The returned id is sent back as DatabaseId with status 201.
                            long dbId = _userDb.CreateSharedDatabase(newDb);

                            responseStatus = 201;
                            responseMessage = "Database registered";
                            responseData = new Dictionary<string, object> { { "DatabaseId", dbId } };
                            logMessage = $"Database '{databaseName}' registered by {user.Username} at {clientIP}:{port}";
                        }
                    }
                }

                // Send flattened response structure - status and message at top level
                if (responseData != null)
                {
                    // Extra data is sent only on the 200 and 201 paths.
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Register_Database_Response, responseStatus, responseMessage, responseData);
                }
                else
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Register_Database_Response, responseStatus, responseMessage);
                }
                
                if (logMessage != null)
                {
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console2.WriteLine(logMessage);
                    Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleRegisterDatabase error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Register_Database_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle database unregistration
        /// </summary>
        private async Task HandleUnregisterDatabase(MessageReceivedEventArgs args)
        {
            // Deactivates a shared database for its owner or an admin. Replies inside _userDbLock
            // are started without await, since await cannot appear in a lock body, and the method
            // returns right after starting them.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Unregister_Database_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null || !metadata.ContainsKey("DatabaseUUID") || !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Unregister_Database_Response, 400, "Missing required fields");
                    return;
                }

                string databaseUUID = metadata["DatabaseUUID"].ToString();
                string sessionToken = metadata["SessionToken"].ToString();

                lock (_userDbLock)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_Unregister_Database_Response, 401, "Invalid session");
                        return;
                    }

                    var user = _userDb.GetUserById(session.UserId);
                    var database = _userDb.GetSharedDatabaseByUUID(databaseUUID);

                    if (database == null)
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_Unregister_Database_Response, 404, "Database not found");
                        return;
                    }

                    // Only the owner or a level 3 user gets past this check.
                    if (database.CreatedByUserId != user.Id && user.PermissionLevel < 3)
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_Unregister_Database_Response, 403, "Only the owner or admin can unregister this database");
                        return;
                    }

                    // Deactivation keeps the record, so a later register with the same UUID takes
                    // the re-register path.
                    _userDb.DeactivateSharedDatabase(databaseUUID);

                    SendResponse(MESSAGE_TYPE.MESSAGE_Unregister_Database_Response, 200, "Database unregistered");

                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine($"Database '{database.DatabaseName}' unregistered by {user.Username}");
                    Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleUnregisterDatabase error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Unregister_Database_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle list shared databases request
        /// </summary>
        private async Task HandleListSharedDatabases(MessageReceivedEventArgs args)
        {
            // Lists active shared databases for any valid session. Admins get HasAccess true on
            // every entry; others see the same list with HasAccess true only for the ids
            // GetDatabasesForUser returns. Example: databases 1, 2 and 3 with team access to 2
            // lists all three, with HasAccess only on 2. The databases go out as a list of
            // dictionaries, not a JSON string.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_List_Shared_Databases_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null || !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_List_Shared_Databases_Response, 400, "Missing session token");
                    return;
                }

                string sessionToken = metadata["SessionToken"].ToString();
                bool isAdmin = false;

                lock (_userDbLock)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_List_Shared_Databases_Response, 401, "Invalid session");
                        return;
                    }

                    var user = _userDb.GetUserById(session.UserId);
                    // A lifted comparison with a null user gives false, so a missing user counts
                    // as non-admin.
                    isAdmin = user?.PermissionLevel >= 3;

                    // Get all active shared databases
                    var allDatabases = _userDb.GetAllSharedDatabases(includeInactive: false);

                    // For Curators, filter to only show databases they have team access to
                    var accessibleDbIds = new HashSet<long>();
                    // Team-based access is queried only for non-admins.
                    if (!isAdmin)
                    {
                        var userDbs = _userDb.GetDatabasesForUser(session.UserId);
                        foreach (var db in userDbs)
                        {
                            accessibleDbIds.Add(db.Id);
                        }
                    }

                    // Build simplified database list (only what clients need)
                    var dbList = allDatabases.Select(db =>
                    {
                        // The creator is looked up per database; a missing creator shows as
                        // 'Unknown'.
                        var creator = _userDb.GetUserById(db.CreatedByUserId);
                        return new Dictionary<string, object>
                        {
                            { "Id", db.Id },
                            { "DatabaseUUID", db.DatabaseUUID },
                            { "DatabaseName", db.DatabaseName },
                            { "HostIP", db.HostIP },
                            { "Port", db.Port },
                            { "CreatedByUserId", db.CreatedByUserId },
                            { "CreatedByUsername", creator?.Username ?? "Unknown" },
                            { "HasAccess", isAdmin || accessibleDbIds.Contains(db.Id) }
                        };
                    }).ToList();

                    var responseMetadata = new Dictionary<string, object>
                    {
                        { "Databases", dbList }
                    };

                    SendResponse(MESSAGE_TYPE.MESSAGE_List_Shared_Databases_Response, 200, "Success", responseMetadata);
                    Console2.WriteLine($"Sent {dbList.Count} shared databases to {user?.Username}");
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleListSharedDatabases error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_List_Shared_Databases_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle database IP update (dynamic IP support)
        /// </summary>
        private async Task HandleUpdateDatabaseIP(MessageReceivedEventArgs args)
        {
            // Moves a shared database's host IP to the sender's connection IP, for its owner or an
            // admin. The reply is sent after the lock is released.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Update_Database_IP_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null || !metadata.ContainsKey("DatabaseUUID") || !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Update_Database_IP_Response, 400, "Missing required fields");
                    return;
                }

                string databaseUUID = metadata["DatabaseUUID"].ToString();
                string sessionToken = metadata["SessionToken"].ToString();

                // Get client IP from Client.IpPort
                string clientIP = GetIPPortData(args.Client.IpPort).Item1;

                int responseStatus = 0;
                string responseMessage = "";
                Dictionary<string, object>? responseData = null;
                string? dbName = null;

                lock (_userDbLock)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    // The database is looked up only when the session exists.
                    var database = session != null ? _userDb.GetSharedDatabaseByUUID(databaseUUID) : null;
                    // A missing user counts as level 0 in the owner-or-admin check below.
                    if (session == null)
                    {
                        responseStatus = 401;
                        responseMessage = "Invalid session";
                    }
                    else if (database == null)
                    {
                        responseStatus = 404;
                        responseMessage = "Database not found";
                    }
                    else if (database.CreatedByUserId != session.UserId && (_userDb.GetUserById(session.UserId)?.PermissionLevel ?? 0) < 3)
                    {
                        responseStatus = 403;
                        responseMessage = "Only the owner or admin can update this database";
                    }
                    else
                    {
                        // Update IP to actual connection IP
                        string newIP = clientIP ?? "unknown";
                        _userDb.UpdateSharedDatabaseIP(databaseUUID, newIP);

                        responseStatus = 200;
                        responseMessage = "IP updated";
                        responseData = new Dictionary<string, object>
                        {
                            { "NewIP", newIP }
                        };
                        dbName = database.DatabaseName;
                    }
                }

                // Send flattened response structure - status and message at top level
                if (responseData != null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Update_Database_IP_Response, responseStatus, responseMessage, responseData);
                    // Logged only on success.
                    Console2.WriteLine($"Database '{dbName}' IP updated to {responseData["NewIP"]}");
                }
                else
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Update_Database_IP_Response, responseStatus, responseMessage);
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleUpdateDatabaseIP error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Update_Database_IP_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Assign team to database (Admin only)
        /// </summary>
        private async Task HandleAssignTeamToDatabase(MessageReceivedEventArgs args)
        {
            // Admin-only link from a team to a shared database, recorded with the assigning user's
            // id. Ids go through Convert.ToInt64, so non-numeric text throws and ends in 500;
            // replies inside the lock are started without await.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null || !metadata.ContainsKey("TeamId") || 
                    !metadata.ContainsKey("DatabaseId") || !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database_Response, 400, "Missing required fields");
                    return;
                }

                long teamId = Convert.ToInt64(metadata["TeamId"]?.ToString() ?? "0");
                long databaseId = Convert.ToInt64(metadata["DatabaseId"]?.ToString() ?? "0");
                string sessionToken = metadata["SessionToken"]?.ToString();

                if (string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database_Response, 400, "Invalid session token");
                    return;
                }

                // The null check turns an uninitialized permission database into a 500 with a
                // clear message.
                if (_userDb == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database_Response, 500, "Permission system not initialized");
                    return;
                }

                lock (_userDbLock)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database_Response, 401, "Invalid session");
                        return;
                    }

                    var user = _userDb.GetUserById(session.UserId);
                    // The admin level is checked inside the lock, together with the session
                    // lookup.
                    if (user == null || user.PermissionLevel < 3) // Admin only
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database_Response, 403, "Admin permission required");
                        return;
                    }

                    var team = _userDb.GetTeamById(teamId);
                    var database = _userDb.GetSharedDatabaseById(databaseId);

                    if (team == null)
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database_Response, 404, "Team not found");
                        return;
                    }

                    if (database == null)
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database_Response, 404, "Database not found");
                        return;
                    }

                    // The team and the database have both been checked to exist before the link is
                    // made.
                    _userDb.AssignTeamToDatabase(teamId, databaseId, user.Id);

                    SendResponse(MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database_Response, 200, "Team assigned to database");

                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console2.WriteLine($"Team '{team.TeamName}' granted access to database '{database.DatabaseName}' by {user.Username}");
                    Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleAssignTeamToDatabase error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Assign_Team_To_Database_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// Remove team from database (Admin only)
        /// </summary>
        private async Task HandleRemoveTeamFromDatabase(MessageReceivedEventArgs args)
        {
            // Admin-only unlink of a team from a shared database; ids go through Convert.ToInt64
            // and replies inside the lock are started without await.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_Remove_Team_From_Database_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null || !metadata.ContainsKey("TeamId") || 
                    !metadata.ContainsKey("DatabaseId") || !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_Team_From_Database_Response, 400, "Missing required fields");
                    return;
                }

                long teamId = Convert.ToInt64(metadata["TeamId"]?.ToString() ?? "0");
                long databaseId = Convert.ToInt64(metadata["DatabaseId"]?.ToString() ?? "0");
                string sessionToken = metadata["SessionToken"]?.ToString();

                if (string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_Team_From_Database_Response, 400, "Invalid session token");
                    return;
                }

                if (_userDb == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_Team_From_Database_Response, 500, "Permission system not initialized");
                    return;
                }

                lock (_userDbLock)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_Remove_Team_From_Database_Response, 401, "Invalid session");
                        return;
                    }

                    var user = _userDb.GetUserById(session.UserId);
                    if (user == null || user.PermissionLevel < 3) // Admin only
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_Remove_Team_From_Database_Response, 403, "Admin permission required");
                        return;
                    }

                    // Team and database are looked up only for the log line and printed through
                    // ?., so a missing one shows as an empty name; the removal call is made either
                    // way.
                    var team = _userDb.GetTeamById(teamId);
                    var database = _userDb.GetSharedDatabaseById(databaseId);

                    _userDb.RemoveTeamFromDatabase(teamId, databaseId);

                    SendResponse(MESSAGE_TYPE.MESSAGE_Remove_Team_From_Database_Response, 200, "Team removed from database");

                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console2.WriteLine($"Team '{team?.TeamName}' access revoked from database '{database?.DatabaseName}' by {user.Username}");
                    Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleRemoveTeamFromDatabase error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_Remove_Team_From_Database_Response, 500, $"Server error: {ex.Message}");
            }
        }

        /// <summary>
        /// List teams assigned to a database (Admin only)
        /// </summary>
        private async Task HandleListDatabaseTeams(MessageReceivedEventArgs args)
        {
            // Admin-only list of the teams linked to a database, each with its default level and
            // member count, sent as a list of dictionaries.
            try
            {
                if (!IsTeamsAddonEnabled()) { await SendTeamsAddonRequiredResponse(MESSAGE_TYPE.MESSAGE_List_Database_Teams_Response); return; }
                var metadata = args.Metadata;
                if (metadata == null || !metadata.ContainsKey("DatabaseId") || !metadata.ContainsKey("SessionToken"))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_List_Database_Teams_Response, 400, "Missing required fields");
                    return;
                }

                long databaseId = Convert.ToInt64(metadata["DatabaseId"]?.ToString() ?? "0");
                string sessionToken = metadata["SessionToken"]?.ToString();

                if (string.IsNullOrEmpty(sessionToken))
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_List_Database_Teams_Response, 400, "Invalid session token");
                    return;
                }

                if (_userDb == null)
                {
                    await SendResponse(MESSAGE_TYPE.MESSAGE_List_Database_Teams_Response, 500, "Permission system not initialized");
                    return;
                }

                lock (_userDbLock)
                {
                    var session = _userDb.GetSessionByToken(sessionToken);
                    if (session == null)
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_List_Database_Teams_Response, 401, "Invalid session");
                        return;
                    }

                    var user = _userDb.GetUserById(session.UserId);
                    if (user == null || user.PermissionLevel < 3) // Admin only
                    {
                        SendResponse(MESSAGE_TYPE.MESSAGE_List_Database_Teams_Response, 403, "Admin permission required");
                        return;
                    }

                    // Member count is queried once per linked team while the lock is held.
                    var teams = _userDb.GetTeamsForDatabase(databaseId);
                    var teamList = teams.Select(t => new Dictionary<string, object>
                    {
                        { "TeamId", t.Id },
                        { "Name", t.TeamName },
                        { "DefaultPermission", t.DefaultPermissionLevel },
                        { "MemberCount", _userDb.GetTeamMemberCount(t.Id) }
                    }).ToList();

                    var responseMetadata = new Dictionary<string, object>
                    {
                        { "Teams", teamList }
                    };

                    SendResponse(MESSAGE_TYPE.MESSAGE_List_Database_Teams_Response, 200, "Success", responseMetadata);
                }
            }
            catch (Exception ex)
            {
                Console2.WriteLine($"HandleListDatabaseTeams error: {ex.Message}");
                await SendResponse(MESSAGE_TYPE.MESSAGE_List_Database_Teams_Response, 500, $"Server error: {ex.Message}");
            }
        }

        #endregion
    }
	#endregion
}

/*
 * Accepts TCP clients, optionally over TLS, and runs one read loop per client that turns
 * length-prefixed frames into MessageReceived events or, for sync requests, into answers from
 * Callbacks. All per-client state sits in _Clients, keyed by the metadata Guid. SendAsync, sync
 * answers and Stop may all write to the same client from different tasks, so each write goes
 * through that client's WriteLock. Start must come first: it creates the token that the accept
 * loop, the idle monitor and every read loop watch. Stop cancels that token, sends each client a
 * Shutdown frame and drops it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace elvezo.Tcp
{
    /// <summary>
    /// The server end of the message channel: accepts clients, raises an event per message and
    /// sends messages (a name plus a metadata dictionary) to one client by its Guid.
    /// </summary>
    public class BHTcpServer : IDisposable
    {
        /// <summary>
        /// Per-connection state. Cts lets IdleMonitor or DropClient end only this client's read
        /// loop. Reason is set before that cancel, so the read loop can pass it on when it drops
        /// the client.
        /// </summary>
        private class ClientConnection
        {
            public ClientMetadata Metadata;
            public TcpClient Tcp;
            public Stream Stream;
            public readonly SemaphoreSlim WriteLock = new SemaphoreSlim(1, 1);
            public readonly CancellationTokenSource Cts = new CancellationTokenSource();
            /// <summary>
            /// Updated by the read loop on each frame and read by IdleMonitor on another task.
            /// </summary>
            public DateTime LastSeenUtc = DateTime.UtcNow;
            public DisconnectReason Reason = DisconnectReason.Normal;
        }

        private readonly string _ListenerIp;
        private readonly int _Port;
        private readonly X509Certificate2 _Certificate;
        private readonly TlsVersion _TlsVersion;
        /// <summary>
        /// A client is added only after its stream (and TLS handshake) is ready, so entries here
        /// always have a usable Stream.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ClientConnection> _Clients = new ConcurrentDictionary<Guid, ClientConnection>();
        private TcpListener _Listener;
        private CancellationTokenSource _Cts;

        public BHTcpServerSettings Settings { get; set; } = new BHTcpServerSettings();
        public BHTcpServerEvents Events { get; set; } = new BHTcpServerEvents();
        public BHTcpServerCallbacks Callbacks { get; set; } = new BHTcpServerCallbacks();
        public BHTcpKeepaliveSettings Keepalive { get; set; } = new BHTcpKeepaliveSettings();
        public bool IsListening { get; private set; }
        /// <summary>The port actually bound (differs from the requested one only when it was 0).</summary>
        public int Port => _Listener?.LocalEndpoint is IPEndPoint ep ? ep.Port : _Port;

        public BHTcpServer(string listenerIp, int port)
        {
            _ListenerIp = listenerIp;
            _Port = port;
        }

        public BHTcpServer(string listenerIp, int port, string pfxCertFile, string pfxCertPass, TlsVersion tlsVersion = TlsVersion.Tls12)
            : this(listenerIp, port)
        {
            // A missing file or wrong password throws from the constructor.
            _Certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxCertFile, pfxCertPass);
            _TlsVersion = tlsVersion;
        }

        public void Start()
        {
            if (IsListening)
                throw new InvalidOperationException("The server is already running.");
            // An empty address, "*" or "+" binds all IPv4 interfaces; any other text that isn't an
            // IP address makes IPAddress.Parse throw.
            IPAddress address = string.IsNullOrEmpty(_ListenerIp) || _ListenerIp == "*" || _ListenerIp == "+"
                ? IPAddress.Any
                : IPAddress.Parse(_ListenerIp);
            _Listener = new TcpListener(address, _Port);
            // With port 0 the system picks a free port; Port reports it from here on.
            _Listener.Start();
            // A fresh token source per Start, so a restart after Stop doesn't begin with a
            // cancelled token.
            _Cts = new CancellationTokenSource();
            IsListening = true;
            Log("Listening on " + address + ":" + Port);
            Task.Run(() => AcceptLoop(_Cts.Token));
            // The monitor is only started when the timeout is positive at Start; raising it from 0
            // later starts nothing.
            if (Settings.IdleClientTimeoutSeconds > 0)
                Task.Run(() => IdleMonitor(_Cts.Token));
            Events.HandleServerStarted(this);
        }

        public void Stop()
        {
            if (!IsListening)
                return;
            // Cleared first so a second Stop, or the one from Dispose, returns early.
            IsListening = false;
            _Cts?.Cancel();
            try { _Listener?.Stop(); } catch { }
            foreach (var client in _Clients.Values.ToList())
            {
                try
                {
                    // The Shutdown notice gets at most one second; a write that times out or fails
                    // is ignored and the client is dropped anyway.
                    TcpFrame.WriteAsync(client.Stream, client.WriteLock, new TcpFrame { Status = FrameStatus.Shutdown }, CancellationToken.None)
                        .Wait(TimeSpan.FromSeconds(1));
                }
                catch { }
                // This removes the client, so the later DropClient from its read loop finds
                // nothing and raises no second event.
                DropClient(client, DisconnectReason.Shutdown);
            }
            Events.HandleServerStopped(this);
        }

        public IEnumerable<ClientMetadata> ListClients()
        {
            return _Clients.Values.Select(x => x.Metadata).ToList();
        }

        public async Task<bool> SendAsync(Guid guid, string data, Dictionary<string, object> metadata = null, CancellationToken token = default)
        {
            // An unknown or already dropped Guid gives false without throwing.
            if (!_Clients.TryGetValue(guid, out var client))
            {
                Log("SendAsync: no client " + guid);
                return false;
            }
            try
            {
                // Null data is sent as an empty byte array. Cancelling the token surfaces to the
                // caller as OperationCanceledException, not as false.
                await TcpFrame.WriteAsync(client.Stream, client.WriteLock,
                    new TcpFrame { Data = Encoding.UTF8.GetBytes(data ?? ""), Metadata = metadata }, token).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                Log("SendAsync to " + client.Metadata + " failed: " + ex.Message);
                DropClient(client, DisconnectReason.Normal);
                return false;
            }
        }

        private async Task AcceptLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient tcp;
                try
                {
                    tcp = await _Listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    // Listener.Stop can end a pending accept with a SocketException; the token
                    // tells that apart from a one-off accept error, after which the loop keeps
                    // accepting.
                    if (token.IsCancellationRequested) break;
                    Events.HandleExceptionEncountered(this, ex);
                    continue;
                }
                // Each client runs on its own task, so a slow TLS handshake doesn't hold up
                // accepting the next client.
                _ = Task.Run(() => ServeClient(tcp, token));
            }
        }

        private async Task ServeClient(TcpClient tcp, CancellationToken serverToken)
        {
            var client = new ClientConnection
            {
                Tcp = tcp,
                Metadata = new ClientMetadata { IpPort = TcpFrame.FormatIpPort(tcp.Client.RemoteEndPoint) }
            };
            try
            {
                TcpFrame.ApplySocketOptions(tcp.Client, Settings.NoDelay, Keepalive);
                Stream stream = tcp.GetStream();
                if (_Certificate != null)
                {
                    // The callback accepts the client's certificate when AcceptInvalidCertificates
                    // is set or the chain has no policy errors.
                    var ssl = new SslStream(stream, false, (s, cert, chain, errors) =>
                        Settings.AcceptInvalidCertificates || errors == SslPolicyErrors.None);
                    await ssl.AuthenticateAsServerAsync(_Certificate, Settings.MutuallyAuthenticate, SslProtocols.Tls12, false).ConfigureAwait(false);
                    stream = ssl;
                }
                client.Stream = stream;
            }
            catch (Exception ex)
            {
                // A failed handshake or socket option closes the socket without adding the client
                // or raising ClientConnected.
                Events.HandleExceptionEncountered(this, ex);
                tcp.Dispose();
                return;
            }

            _Clients[client.Metadata.Guid] = client;
            Log("Client connected " + client.Metadata);
            Events.HandleClientConnected(this, new ConnectionEventArgs(client.Metadata));

            // The read ends when either the server stops or this client alone is cancelled (idle
            // timeout or drop).
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(serverToken, client.Cts.Token);
            try
            {
                while (!linked.Token.IsCancellationRequested)
                {
                    TcpFrame frame = await TcpFrame.ReadAsync(client.Stream, linked.Token).ConfigureAwait(false);
                    // Null means the peer closed the connection; Logout is the client leaving on
                    // purpose. Both end the loop without an error.
                    if (frame == null || frame.Status == FrameStatus.Logout)
                        break;
                    // Every frame counts as activity for the idle check, sync requests included.
                    client.LastSeenUtc = DateTime.UtcNow;
                    if (frame.SyncRequest)
                    {
                        // Answered on a separate task so a slow callback doesn't stall reading.
                        // The answer still shares the client's WriteLock.
                        _ = Task.Run(() => AnswerSyncRequest(client, frame));
                        continue;
                    }
                    try
                    {
                        // An exception thrown by the handler is reported and the connection stays
                        // open.
                        Events.HandleMessageReceived(this, new MessageReceivedEventArgs(client.Metadata, frame.Data ?? Array.Empty<byte>(), frame.Metadata));
                    }
                    catch (Exception ex)
                    {
                        Events.HandleExceptionEncountered(this, ex);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                Log("Connection to " + client.Metadata + " lost: " + ex.Message);
            }
            catch (Exception ex)
            {
                Events.HandleExceptionEncountered(this, ex);
            }
            // Reason is Normal unless IdleMonitor set Timeout; after Stop the client is already
            // gone and this call does nothing.
            DropClient(client, client.Reason);
        }

        private async Task AnswerSyncRequest(ClientConnection client, TcpFrame frame)
        {
            try
            {
                var callback = Callbacks.SyncRequestReceivedAsync;
                // Without a callback, or once the expiry has passed, the request is dropped and
                // the requester gets no answer.
                if (callback == null || DateTime.UtcNow > frame.ExpirationUtc)
                    return;
                var request = new SyncRequest(client.Metadata, frame.ConversationGuid, frame.ExpirationUtc, frame.Data ?? Array.Empty<byte>(), frame.Metadata);
                SyncResponse response = await callback(request).ConfigureAwait(false);
                if (response == null)
                    return;
                // The answer echoes the request's ConversationGuid and expiry so the requester can
                // match it to its request.
                await TcpFrame.WriteAsync(client.Stream, client.WriteLock, new TcpFrame
                {
                    Data = response.Data,
                    Metadata = response.Metadata,
                    SyncResponse = true,
                    ConversationGuid = frame.ConversationGuid,
                    ExpirationUtc = frame.ExpirationUtc
                }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Events.HandleExceptionEncountered(this, ex);
            }
        }

        private async Task IdleMonitor(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Checks once a second. With a 30 s timeout, a client last seen 30.5 s ago is cut
                // off on the next tick, so a client can outlive the timeout by up to about a
                // second.
                try { await Task.Delay(1000, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                // Read again on each tick, so setting it to 0 while running pauses the checks.
                int timeout = Settings.IdleClientTimeoutSeconds;
                if (timeout <= 0)
                    continue;
                foreach (var client in _Clients.Values.ToList())
                {
                    if ((DateTime.UtcNow - client.LastSeenUtc).TotalSeconds > timeout)
                    {
                        Log("Client " + client.Metadata + " idle for more than " + timeout + " s");
                        // Set before the cancel so ServeClient reads Timeout once its pending read
                        // is cancelled.
                        client.Reason = DisconnectReason.Timeout;
                        client.Cts.Cancel();
                    }
                }
            }
        }

        /// <summary>Removes the client once and raises ClientDisconnected for it.</summary>
        private void DropClient(ClientConnection client, DisconnectReason reason)
        {
            // TryRemove lets exactly one of the callers (Stop, SendAsync, the read loop) do the
            // cleanup and raise the event, even when they race.
            if (!_Clients.TryRemove(client.Metadata.Guid, out _))
                return;
            // Each step is guarded so one failure doesn't skip the remaining disposals or the
            // event.
            try { client.Cts.Cancel(); } catch { }
            try { client.Stream?.Dispose(); } catch { }
            try { client.Tcp.Dispose(); } catch { }
            Log("Client disconnected " + client.Metadata + ": " + reason);
            Events.HandleClientDisconnected(this, new DisconnectionEventArgs(client.Metadata, reason));
        }

        private void Log(string msg)
        {
            // Nothing is logged unless DebugMessages is on, and nothing when Logger is null.
            if (Settings.DebugMessages)
                Settings.Logger?.Invoke(Severity.Debug, "[BHTcpServer] " + msg);
        }

        public void Dispose()
        {
            // Stop cancels _Cts before it is disposed here.
            Stop();
            _Cts?.Dispose();
        }
    }
}

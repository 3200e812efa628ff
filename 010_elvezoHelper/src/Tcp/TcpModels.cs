/*
 * Shared types of the TCP server and client: peer identity, the event argument types, settings,
 * and the request and answer pair of a synchronous exchange. A SyncRequest is built only inside
 * the library and handed to the server's callback; the SyncResponse made from it carries the
 * request's conversation id and expiry, the same fields TcpFrame holds on the wire. The event
 * classes expose public events but raise them only through internal Handle methods.
 * BHTcpKeepaliveSettings is what TcpFrame.ApplySocketOptions reads when it sets up a socket.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace elvezo.Tcp
{
    /// <summary>
    /// A connected peer as the server sees it: its id and its remote "ip:port".
    /// </summary>
    public class ClientMetadata
    {
        /// <summary>
        /// Each instance gets a new random id; the internal setter lets only this library replace
        /// it.
        /// </summary>
        public Guid Guid { get; internal set; } = Guid.NewGuid();
        /// <summary>
        /// Stays empty until the library sets it, so ToString then gives "[guid|]".
        /// </summary>
        public string IpPort { get; internal set; } = "";

        public override string ToString()
        {
            return "[" + Guid + "|" + IpPort + "]";
        }
    }

    /// <summary>
    /// Ordered from least to most severe; it is the first argument of BHTcpServerSettings.Logger.
    /// </summary>
    public enum Severity
    {
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// Tls12 is the only value, so no other version can be chosen.
    /// </summary>
    public enum TlsVersion
    {
        Tls12
    }

    /// <summary>
    /// Why a connection ended: the peer closed it (Normal), it stayed idle too long (Timeout),
    /// or this side was stopped (Shutdown).
    /// </summary>
    public enum DisconnectReason
    {
        Normal,
        Timeout,
        Shutdown
    }

    public class ConnectionEventArgs : EventArgs
    {
        public ClientMetadata Client { get; }

        public ConnectionEventArgs(ClientMetadata client)
        {
            Client = client;
        }
    }

    public class DisconnectionEventArgs : EventArgs
    {
        public ClientMetadata Client { get; }
        public DisconnectReason Reason { get; }

        public DisconnectionEventArgs(ClientMetadata client, DisconnectReason reason)
        {
            Client = client;
            Reason = reason;
        }
    }

    /// <summary>
    /// One message: Data holds the UTF-8 message name, Metadata its values. Values that came over
    /// the wire are System.Text.Json.JsonElement.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public ClientMetadata Client { get; }
        /// <summary>
        /// The raw message bytes; senders such as TcpClass put the message's UTF-8 text here.
        /// </summary>
        public byte[] Data { get; }
        public Dictionary<string, object> Metadata { get; }

        public MessageReceivedEventArgs(ClientMetadata client, byte[] data, Dictionary<string, object> metadata)
        {
            Client = client;
            Data = data;
            Metadata = metadata;
        }
    }

    /// <summary>
    /// The message a BHTcpClient raises; Client is the server it is connected to.
    /// </summary>
    public class TcpMessageReceivedEventArgs : MessageReceivedEventArgs
    {
        public TcpMessageReceivedEventArgs(ClientMetadata server, byte[] data, Dictionary<string, object> metadata)
            : base(server, data, metadata)
        {
        }
    }

    public class ExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; }

        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }

    /// <summary>
    /// A request that waits for its answer (BHTcpClient.SendAndWaitAsync), handed to
    /// BHTcpServer.Callbacks.SyncRequestReceivedAsync.
    /// </summary>
    public class SyncRequest
    {
        public ClientMetadata Client { get; }
        public Guid ConversationGuid { get; }
        public DateTime ExpirationUtc { get; }
        public byte[] Data { get; }
        public Dictionary<string, object> Metadata { get; }

        /// <summary>
        /// Internal, so app code only receives requests from the library and never builds one.
        /// </summary>
        internal SyncRequest(ClientMetadata client, Guid conversationGuid, DateTime expirationUtc, byte[] data, Dictionary<string, object> metadata)
        {
            Client = client;
            ConversationGuid = conversationGuid;
            ExpirationUtc = expirationUtc;
            Data = data;
            Metadata = metadata;
        }
    }

    public class SyncResponse
    {
        public Guid ConversationGuid { get; }
        public DateTime ExpirationUtc { get; }
        public byte[] Data { get; }
        public Dictionary<string, object> Metadata { get; }

        /// <summary>
        /// Copies the request's conversation id and expiry so the answer belongs to that request;
        /// the text is UTF-8 encoded ("ok" gives 2 bytes) and null text becomes an empty array.
        /// </summary>
        public SyncResponse(SyncRequest req, Dictionary<string, object> metadata, string data)
            : this(req.ConversationGuid, req.ExpirationUtc, data == null ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(data), metadata)
        {
        }

        internal SyncResponse(Guid conversationGuid, DateTime expirationUtc, byte[] data, Dictionary<string, object> metadata)
        {
            ConversationGuid = conversationGuid;
            ExpirationUtc = expirationUtc;
            // Null data becomes an empty array, so Data is never null from either constructor;
            // Metadata is stored as given and may be null.
            Data = data ?? Array.Empty<byte>();
            Metadata = metadata;
        }
    }

    public class BHTcpServerSettings
    {
        /// <summary>Seconds without a message after which a client is dropped; 0 never drops.</summary>
        public int IdleClientTimeoutSeconds { get; set; } = 0;
        /// <summary>
        /// Null by default, in which case the server has no log target.
        /// </summary>
        public Action<Severity, string> Logger { get; set; }
        public bool DebugMessages { get; set; } = false;
        /// <summary>
        /// True by default; ApplySocketOptions copies the value it is given to Socket.NoDelay,
        /// which turns off Nagle batching of small writes.
        /// </summary>
        public bool NoDelay { get; set; } = true;
        public bool AcceptInvalidCertificates { get; set; } = true;
        public bool MutuallyAuthenticate { get; set; } = false;
    }

    /// <summary>TCP keepalive of each socket; times in seconds.</summary>
    public class BHTcpKeepaliveSettings
    {
        /// <summary>
        /// Off by default, in which case ApplySocketOptions sets only NoDelay and the three values
        /// below are not used.
        /// </summary>
        public bool EnableTcpKeepAlives { get; set; } = false;
        /// <summary>
        /// With keepalive on and these defaults, probing starts after 2 idle seconds and repeats
        /// every 2 seconds; after 3 unanswered probes the OS treats the connection as dead, roughly
        /// 8 seconds after the last traffic.
        /// </summary>
        public int TcpKeepAliveInterval { get; set; } = 2;
        public int TcpKeepAliveTime { get; set; } = 2;
        public int TcpKeepAliveRetryCount { get; set; } = 3;
    }

    public class BHTcpServerEvents
    {
        public event EventHandler<ConnectionEventArgs> ClientConnected;
        public event EventHandler<DisconnectionEventArgs> ClientDisconnected;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler ServerStarted;
        public event EventHandler ServerStopped;
        public event EventHandler<ExceptionEventArgs> ExceptionEncountered;

        /// <summary>
        /// Each Handle method raises its event synchronously on the caller's thread; with no
        /// subscriber nothing happens, and an exception thrown by a handler reaches the caller.
        /// </summary>
        internal void HandleClientConnected(object sender, ConnectionEventArgs args) => ClientConnected?.Invoke(sender, args);
        internal void HandleClientDisconnected(object sender, DisconnectionEventArgs args) => ClientDisconnected?.Invoke(sender, args);
        internal void HandleMessageReceived(object sender, MessageReceivedEventArgs args) => MessageReceived?.Invoke(sender, args);
        internal void HandleServerStarted(object sender) => ServerStarted?.Invoke(sender, EventArgs.Empty);
        internal void HandleServerStopped(object sender) => ServerStopped?.Invoke(sender, EventArgs.Empty);
        /// <summary>
        /// Wraps the exception in new ExceptionEventArgs on each call.
        /// </summary>
        internal void HandleExceptionEncountered(object sender, Exception ex) => ExceptionEncountered?.Invoke(sender, new ExceptionEventArgs(ex));
    }

    public class BHTcpClientEvents
    {
        public event EventHandler<TcpMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Raised like the server events: synchronous, and a no-op when nothing subscribes.
        /// </summary>
        internal void HandleMessageReceived(object sender, TcpMessageReceivedEventArgs args) => MessageReceived?.Invoke(sender, args);
    }

    public class BHTcpServerCallbacks
    {
        /// <summary>Answers a client's SendAndWaitAsync; a null result sends no answer.</summary>
        public Func<SyncRequest, Task<SyncResponse>> SyncRequestReceivedAsync { get; set; }
    }
}

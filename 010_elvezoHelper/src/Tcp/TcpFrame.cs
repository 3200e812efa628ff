using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace elvezo.Tcp
{
    /// <summary>
    /// What a frame carries: a message (Normal), the notice a client sends before it leaves
    /// (Logout), or the notice a stopping server sends its clients (Shutdown).
    /// </summary>
    internal enum FrameStatus
    {
        Normal,
        Logout,
        Shutdown
    }

    /// <summary>
    /// One message on the wire: a 4-byte big-endian length, then that many bytes of UTF-8 JSON
    /// holding the message bytes, the metadata and, for a synchronous request or its answer, the
    /// conversation id and expiry.
    /// </summary>
    internal class TcpFrame
    {
        private const int MaxFrameBytes = 64 * 1024 * 1024;

        public FrameStatus Status { get; set; } = FrameStatus.Normal;
        public byte[] Data { get; set; }
        public Dictionary<string, object> Metadata { get; set; }
        public bool SyncRequest { get; set; }
        public bool SyncResponse { get; set; }
        public Guid ConversationGuid { get; set; }
        public DateTime ExpirationUtc { get; set; }

        public static async Task WriteAsync(Stream stream, SemaphoreSlim writeLock, TcpFrame frame, CancellationToken token)
        {
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(frame);
            byte[] buffer = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(buffer, body.Length);
            Buffer.BlockCopy(body, 0, buffer, 4, body.Length);
            await writeLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await stream.WriteAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                await stream.FlushAsync(token).ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>Reads the next frame; null when the peer closed the connection.</summary>
        public static async Task<TcpFrame> ReadAsync(Stream stream, CancellationToken token)
        {
            byte[] lengthBytes = new byte[4];
            if (!await ReadExactlyAsync(stream, lengthBytes, token).ConfigureAwait(false))
                return null;
            int length = BinaryPrimitives.ReadInt32BigEndian(lengthBytes);
            if (length <= 0 || length > MaxFrameBytes)
                throw new InvalidDataException("Invalid frame length " + length);
            byte[] body = new byte[length];
            if (!await ReadExactlyAsync(stream, body, token).ConfigureAwait(false))
                return null;
            return JsonSerializer.Deserialize<TcpFrame>(body);
        }

        private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken token)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer, read, buffer.Length - read, token).ConfigureAwait(false);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        public static void ApplySocketOptions(Socket socket, bool noDelay, BHTcpKeepaliveSettings keepalive)
        {
            socket.NoDelay = noDelay;
            if (keepalive == null || !keepalive.EnableTcpKeepAlives)
                return;
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, keepalive.TcpKeepAliveTime);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, keepalive.TcpKeepAliveInterval);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, keepalive.TcpKeepAliveRetryCount);
            }
            catch (SocketException)
            {
                // A platform without the per-socket keepalive options keeps the system defaults.
            }
        }

        public static string FormatIpPort(System.Net.EndPoint endPoint)
        {
            if (endPoint is System.Net.IPEndPoint ip)
            {
                var address = ip.Address.IsIPv4MappedToIPv6 ? ip.Address.MapToIPv4() : ip.Address;
                return address + ":" + ip.Port;
            }
            return endPoint?.ToString() ?? "";
        }
    }
}

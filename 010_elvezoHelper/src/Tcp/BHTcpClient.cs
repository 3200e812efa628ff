using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using elvezo.Helper;

namespace elvezo.Tcp
{
    /// <summary>
    /// The client end of the message channel: one persistent connection to a BHTcpServer.
    /// </summary>
    public class BHTcpClient : IDisposable
    {
        private readonly string _ServerIp;
        private readonly int _ServerPort;
        private readonly SemaphoreSlim _WriteLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<SyncResponse>> _PendingSync = new ConcurrentDictionary<Guid, TaskCompletionSource<SyncResponse>>();
        private TcpClient _Tcp;
        private Stream _Stream;
        private CancellationTokenSource _Cts;
        private ClientMetadata _Server;
        private int _Disconnected;

        public BHTcpClientEvents Events { get; set; } = new BHTcpClientEvents();
        public bool Connected { get; private set; }

        public BHTcpClient(string serverIp, int serverPort)
        {
            _ServerIp = serverIp;
            _ServerPort = serverPort;
        }

        /// <summary>Connects, or throws (SocketException / TimeoutException) when the server can't be reached.</summary>
        public void Connect()
        {
            if (Connected)
                throw new InvalidOperationException("Already connected.");
            var tcp = new TcpClient();
            try
            {
                var connect = tcp.ConnectAsync(_ServerIp, _ServerPort);
                if (!connect.Wait(TimeSpan.FromSeconds(5)))
                    throw new TimeoutException("Timeout connecting to " + _ServerIp + ":" + _ServerPort);
                TcpFrame.ApplySocketOptions(tcp.Client, true, null);
            }
            catch (AggregateException ex)
            {
                tcp.Dispose();
                throw ex.InnerException ?? ex;
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
            _Tcp = tcp;
            _Stream = tcp.GetStream();
            _Cts = new CancellationTokenSource();
            _Server = new ClientMetadata { IpPort = TcpFrame.FormatIpPort(tcp.Client.RemoteEndPoint) };
            _Disconnected = 0;
            Connected = true;
            Task.Run(() => ReadLoop(_Cts.Token));
        }

        public async Task<bool> SendAsync(string data, Dictionary<string, object> metadata = null, CancellationToken token = default)
        {
            if (!Connected)
                return false;
            try
            {
                await TcpFrame.WriteAsync(_Stream, _WriteLock, new TcpFrame { Data = Encoding.UTF8.GetBytes(data ?? ""), Metadata = metadata }, token).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                HandleDisconnect();
                return false;
            }
        }

        /// <summary>
        /// Sends a request and waits up to timeoutMs for the server's answer
        /// (BHTcpServer.Callbacks.SyncRequestReceivedAsync); throws TimeoutException without one.
        /// </summary>
        public async Task<SyncResponse> SendAndWaitAsync(int timeoutMs, string data, Dictionary<string, object> metadata = null)
        {
            if (!Connected)
                throw new IOException("Not connected.");
            var conversation = Guid.NewGuid();
            var tcs = new TaskCompletionSource<SyncResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            _PendingSync[conversation] = tcs;
            try
            {
                await TcpFrame.WriteAsync(_Stream, _WriteLock, new TcpFrame
                {
                    Data = Encoding.UTF8.GetBytes(data ?? ""),
                    Metadata = metadata,
                    SyncRequest = true,
                    ConversationGuid = conversation,
                    ExpirationUtc = DateTime.UtcNow.AddMilliseconds(timeoutMs)
                }, CancellationToken.None).ConfigureAwait(false);
                var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
                if (done != tcs.Task)
                    throw new TimeoutException("No response from the server within " + timeoutMs + " ms.");
                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                _PendingSync.TryRemove(conversation, out _);
            }
        }

        /// <summary>
        /// Closes the connection. With logoutToServer the server is told first, so it sees the
        /// client leave at once.
        /// </summary>
        public void Disconnect(bool logoutToServer = true)
        {
            if (!Connected)
                return;
            if (logoutToServer)
            {
                try
                {
                    TcpFrame.WriteAsync(_Stream, _WriteLock, new TcpFrame { Status = FrameStatus.Logout }, CancellationToken.None)
                        .Wait(TimeSpan.FromSeconds(1));
                }
                catch { }
            }
            HandleDisconnect();
        }

        private async Task ReadLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    TcpFrame frame = await TcpFrame.ReadAsync(_Stream, token).ConfigureAwait(false);
                    if (frame == null || frame.Status == FrameStatus.Shutdown)
                        break;
                    if (frame.SyncResponse)
                    {
                        if (_PendingSync.TryGetValue(frame.ConversationGuid, out var tcs))
                            tcs.TrySetResult(new SyncResponse(frame.ConversationGuid, frame.ExpirationUtc, frame.Data, frame.Metadata));
                        continue;
                    }
                    try
                    {
                        Events.HandleMessageReceived(this, new TcpMessageReceivedEventArgs(_Server, frame.Data ?? Array.Empty<byte>(), frame.Metadata));
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, "BHTcpClient: " + ex.Message);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Utils.DeepLogWrite("BHTcpClient: connection to " + _Server?.IpPort + " ended: " + ex.Message);
            }
            HandleDisconnect();
        }

        private void HandleDisconnect()
        {
            if (Interlocked.Exchange(ref _Disconnected, 1) == 1)
                return;
            Connected = false;
            try { _Cts?.Cancel(); } catch { }
            try { _Stream?.Dispose(); } catch { }
            try { _Tcp?.Dispose(); } catch { }
            foreach (var pending in _PendingSync.Values)
                pending.TrySetException(new IOException("Disconnected from the server."));
        }

        public void Dispose()
        {
            Disconnect(false);
            _Cts?.Dispose();
        }
    }
}

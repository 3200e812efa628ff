/*
 * Logs a message to the console, or to the Windows event log when running as a service, and always
 * to the server log. Non-empty messages are also queued in LogsQueue and sent as Log messages to
 * every connected TCP client of Server. Each write drains the whole queue, so messages written
 * while no client was connected are delivered on the next write that finds one.
 */
using elvezo.Tcp;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace elvezo.LicenseServer
{
    public static class Console2
    {
        /// <summary>
        /// While null, TrySendQueuedMessages returns at once and queued messages stay in LogsQueue.
        /// </summary>
        public static BHTcpServer? Server = null;

        /// <summary>
        /// Every access in this class is made while holding _queueLock, because several threads may
        /// write at once.
        /// </summary>
        public static Queue<string> LogsQueue = new();

        private static readonly object _queueLock = new object();

        /// <summary>
        /// When true, output goes to the event log instead of the console.
        /// </summary>
        public static bool IsService = false;

        private static string sourceName = "ElveZoLicenseServer";
        private static string logName = "Application";

        public static void Write(string msg, bool isSendMsg = true)
        {
            // The non-short-circuit & still evaluates both sides; an empty message is never
            // queued, but it is still written to the console and the server log.
            if (msg.Any() & isSendMsg)
                EnqueueAndTrySend(msg);

            if (!IsService)
                Console.Write("[{0}] {1}", DateTime.Now, msg);
            else
            {
                // When isSendMsg is false, a service writes only to the server log.
                if (isSendMsg)
                {
                    // The event source is registered under the Application log the first time it
                    // is missing.
                    if (!EventLog.SourceExists(sourceName))
                    {
                        EventLog.CreateEventSource(sourceName, logName);
                    }
                    EventLog.WriteEntry(sourceName, "[elvezo LLC] " + msg, EventLogEntryType.Information);
                }
            }
            ServerUtils.ServerLogWrite(msg);
        }

        public static void WriteLine(string msg, bool isSendMsg = true)
        {
            // With appendNewLine true, the queued copy ends in Environment.NewLine, just as the
            // console line does.
            if (msg.Any() & isSendMsg)
                EnqueueAndTrySend(msg, true);

            if (!IsService)
                Console.WriteLine("[{0}] {1}", DateTime.Now, msg);
            else
            {
                if (isSendMsg)
                {
                    if (!EventLog.SourceExists(sourceName))
                    {
                        EventLog.CreateEventSource(sourceName, logName);
                    }
                    EventLog.WriteEntry(sourceName, "[elvezo LLC] " + msg, EventLogEntryType.Information);
                }
            }
            ServerUtils.ServerLogWrite(msg);
        }

        public static void WriteLine()
        {
            Console.WriteLine();
        }

        private static void EnqueueAndTrySend(string msg, bool appendNewLine = false)
        {
            if (appendNewLine)
                msg += Environment.NewLine;

            lock (_queueLock)
            {
                LogsQueue.Enqueue(msg);
            }

            TrySendQueuedMessages();
        }

        public static async void TrySendQueuedMessages()
        {
            if (Server == null)
                return;

            var clients = Server.ListClients();
            // With no clients connected, nothing is dequeued, so the queue keeps growing until a
            // client appears.
            if (clients == null || !clients.Any())
                return;

            List<string> messagesToSend = new();

            // The queue is emptied while holding the lock and the messages are sent after
            // releasing it, so other writers never wait on network sends.
            lock (_queueLock)
            {
                while (LogsQueue.Count > 0)
                {
                    messagesToSend.Add(LogsQueue.Dequeue());
                }
            }

            // Each client receives every drained message once, in queue order.
            foreach (var client in clients)
            {
                foreach (var s in messagesToSend)
                {
                    await Server.SendAsync(client.Guid,
                                    elvezo.License.MESSAGE_TYPE.Log.ToString(),
                                    new Dictionary<string, object>()
                                    {
                                        { "Log", s }
                                    });
                }
            }
        }
    }
}

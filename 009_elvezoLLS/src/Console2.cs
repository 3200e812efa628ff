/*
 * Buffers log text and forwards it to connected TCP clients, while also echoing it to the console
 * or the Windows event log and always to the server log. Write and WriteLine both queue non-empty
 * text when isSendMsg is true, and each queueing triggers a flush attempt. The flush does nothing
 * until Server is set and lists at least one client, so messages pile up in LogsQueue until then.
 * Each flush empties the whole queue and sends every message to every current client as a
 * REQUEST_SERVER_LOGS message.
 */
using elvezo.License;
using elvezo.Tcp;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace elvezo.LLS
{
    public static class Console2
    {
        public static BHTcpServer Server = null;

        /// <summary>
        /// Pending messages for clients; read and changed only while holding _queueLock.
        /// </summary>
        public static Queue<string> LogsQueue = new Queue<string>();
        private static readonly object _queueLock = new object();

        public static bool IsService = false;

        private static string sourceName = "ElveZoLicenseServer";
        private static string logName = "Application";

        public static void Write(string msg, bool isSendMsg = true)
        {
            // Empty text is never queued; Write passes false so no newline is added to the queued
            // text.
            if (msg.Any() & isSendMsg) { EnqueueAndTrySend(msg, false); }

            if (IsService == false)
            {
                Console.Write("[{0}] {1}", DateTime.Now, msg);
            }
            else if (isSendMsg & OperatingSystem.IsWindows())
            {
                if (!EventLog.SourceExists(sourceName))
                {
                    EventLog.CreateEventSource(sourceName, logName);
                }
                EventLog.WriteEntry(sourceName, "[elvezo LLC] " + msg, EventLogEntryType.Information);
            }

            ServerUtils.ServerLogWrite(msg);
        }
        public static void WriteLine(string msg, bool isSendMsg = true)
        {
            if (msg.Any() & isSendMsg) { EnqueueAndTrySend(msg, true); }

            if (IsService == false)
            {
                Console.WriteLine("[{0}] {1}", DateTime.Now, msg);
            }
            else if (isSendMsg & OperatingSystem.IsWindows())
            {
                if (!EventLog.SourceExists(sourceName))
                {
                    EventLog.CreateEventSource(sourceName, logName);
                }
                EventLog.WriteEntry(sourceName, "[elvezo LLC] " + msg, EventLogEntryType.Information);
            }

            ServerUtils.ServerLogWrite(msg);
        }

        public static void WriteLine()
        {
            Console.WriteLine();
        }
        private static void EnqueueAndTrySend(string msg, bool appendNewLine = true)
        {
            if (appendNewLine)
            {
                msg += Environment.NewLine;
            }

            lock (_queueLock)
            {
                LogsQueue.Enqueue(msg);
            }

            TrySendQueuedMessages();
        }

        public async static void TrySendQueuedMessages()
        {
            if (Server == null) return;
            var clients = Server.ListClients();
            // Returning before touching the queue keeps messages buffered for a later call once a
            // client is connected.
            if (clients == null || !clients.Any()) return;

            List<string> messagesToSend = new List<string>();
            // The queue is drained under the lock so sending happens outside it; drained messages
            // are removed even if a send later fails.
            lock (_queueLock)
            {
                while (LogsQueue.Count > 0)
                {
                    messagesToSend.Add(LogsQueue.Dequeue());
                }
            }

            // Clients are served one after another, each getting all messages in queue order;
            // clients connecting later never receive these.
            foreach (var client in clients)
            {
                foreach (var message in messagesToSend)
                {
                    await Server.SendAsync(client.Guid, MESSAGE_TYPE.REQUEST_SERVER_LOGS.ToString(), new Dictionary<string, object> { { "Log", message } });
                }
            }
        }
    }
}

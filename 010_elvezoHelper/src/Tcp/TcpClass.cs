using System.Collections.Generic;
using System.Threading.Tasks;

namespace elvezo.Tcp
{
    /// <summary>
    /// The app's channel to the LAN clients of the databases it shares: the messages it sends them when a shared
    /// database is created or dropped. Server is the message server those clients are connected to; while no server
    /// is running nothing is sent.
    /// </summary>
    public static class TcpClass
    {
        public enum REQUEST_TYPE
        {
            CreatedSharedDatabase,
            DropSharedDatabase,
        }

        public static BHTcpServer Server { get; set; }

        /// <summary>Sends the JSON command to every connected client, the request type as the message name.</summary>
        public static async Task SendMessageToAllClients(REQUEST_TYPE type, string cmd)
        {
            if (Server == null || !Server.IsListening)
                return;
            foreach (var client in Server.ListClients())
                await Server.SendAsync(client.Guid, cmd, new Dictionary<string, object> { { "type", type.ToString() } });
        }
    }

    /// <summary>Tells the clients that a shared database was dropped (its shared file, its local path, and this host).</summary>
    public class DropSharedDatabase
    {
        public DropSharedDatabase(string sharedDbFullPath, string dbPath, string ip, string port)
        {
            SharedDbFullPath = sharedDbFullPath;
            DbPath = dbPath;
            IP = ip;
            Port = port;
        }

        public string SharedDbFullPath { get; set; }
        public string DbPath { get; set; }
        public string IP { get; set; }
        public string Port { get; set; }
    }

    /// <summary>Tells the clients that a shared database was created at the given path.</summary>
    public class CreateSharedDatabase
    {
        public CreateSharedDatabase(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
    }
}

/*
 * Each test runs the built licence server as a separate process through LlsProcess and talks to it
 * over TCP with TestClient. The tests cover start-up files, the online probe, admin login and
 * credential changes, a seat request with the heartbeat and disconnect, and the refusal of Teams
 * requests. Replies are picked out by message name with Expect, and status codes are parsed from
 * their metadata with TestClient.Int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using elvezo.Helper;
using elvezo.Tcp;

namespace LLS.Tests;

// Each class starts its own server program (xunit runs the classes side by side). The client side
// speaks the messages as the app's licence client sends them (LicenseWindowViewModel_LicenseServer*,
// TeamsOptionViewModel, ManageDBOptionViewModel.3).
public class StartTests
{
    [Fact]
    public async Task ServerStartsOnItsSettingsPortLogsAndAnswersTheProbe()
    {
        using var server = new LlsProcess();

        // The settings file is read and written back with its defaults filled in.
        var settings = File.ReadAllText(server.SettingsFile);
        Assert.Contains("<ServerPort>" + server.Port + "</ServerPort>", settings);
        // The default admin name is written as the GetHashData hash of "admin", not as plain text.
        Assert.Contains("<AdminName>" + Encryption.GetHashData("admin") + "</AdminName>", settings);

        var log = server.FindFile("Server.log");
        Assert.NotNull(log);
        Assert.Contains("License Server Starting", File.ReadAllText(log));
        Assert.NotNull(server.FindFile("LLS.db"));

        using var client = new TestClient(server.Port);
        SyncResponse answer = await client.Client.SendAndWaitAsync(5000, "IsOnline");
        Assert.Equal("Okay", answer.Metadata["IsOnline"].ToString());
    }
}

public class AdminTests
{
    /// <summary>
    /// Name and password are both sent as GetHashData hashes, the same form in which the settings
    /// file stores the admin name.
    /// </summary>
    private static Dictionary<string, object> Credentials(string user, string password) => new Dictionary<string, object>
    {
        { "UserName", Encryption.GetHashData(user) },
        { "Password", Encryption.GetHashData(password) }
    };

    [Fact]
    public async Task AdminLogsInReadsServerInfoAndChangesTheCredentials()
    {
        using var server = new LlsProcess();
        using var admin = new TestClient(server.Port);

        await admin.SendAsync("LS_Login", Credentials("admin", "admin"));
        // Login is answered with RESPONSE_SERVER_INFO. Its status is 200 for matching credentials
        // and 404 for a wrong password, as the later steps check.
        var login = admin.Expect("RESPONSE_SERVER_INFO");
        Assert.Equal(200, TestClient.Int(login, "status"));

        await admin.SendAsync("ClientList", null);
        var info = admin.Expect("RESPONSE_SERVER_INFO");
        Assert.Equal(200, TestClient.Int(info, "status"));
        Assert.EndsWith(":" + server.Port, info.Metadata["ServerInfo"].ToString());
        // The admin's own link is the only connection. InUse is 0 because no seat has been taken.
        Assert.Equal(1, TestClient.Int(info, "Connections"));
        Assert.Equal(0, TestClient.Int(info, "InUse"));

        await admin.SendAsync("LS_Login", Credentials("admin", "wrong"));
        Assert.Equal(404, TestClient.Int(admin.Expect("RESPONSE_SERVER_INFO"), "status"));

        // Sent on the connection that is already logged in. Afterwards the old pair gets 404 and
        // the new pair 200. The new hashed name appears in the settings file, so the change
        // reaches disk.
        await admin.SendAsync("LS_AdminInfoChange", Credentials("boss", "s3cret"));
        Assert.Equal(200, TestClient.Int(admin.Expect("RESPONSE_CHANGE_ADMIN_PASSWORD"), "status"));

        await admin.SendAsync("LS_Login", Credentials("admin", "admin"));
        Assert.Equal(404, TestClient.Int(admin.Expect("RESPONSE_SERVER_INFO"), "status"));
        await admin.SendAsync("LS_Login", Credentials("boss", "s3cret"));
        Assert.Equal(200, TestClient.Int(admin.Expect("RESPONSE_SERVER_INFO"), "status"));
        Assert.Contains(Encryption.GetHashData("boss"), File.ReadAllText(server.SettingsFile));
    }
}

public class SeatTests
{
    [Fact]
    public async Task SeatIsRefusedWithoutALicenceHeartbeatAndDisconnectRun()
    {
        using var server = new LlsProcess();
        // The server answers the client that sent last, so each connection is seen before the next.
        using var observer = new TestClient(server.Port);
        // Each client waits for its "Client connected" log line before the next one connects.
        // ExpectLog passes over other REQUEST_SERVER_LOGS messages until one contains the text.
        observer.ExpectLog("Client connected");
        using var app = new TestClient(server.Port);
        app.ExpectLog("Client connected");
        var clientId = Guid.NewGuid().ToString();

        await app.SendAsync("CLIENTINFO", new Dictionary<string, object> { { "id", clientId } });
        var refusal = app.Expect("RESPONSE_LICENSE_SERVER_STATUS");
        // Even without a licence the server answers with RESPONSE_LICENSE_SERVER_STATUS, and its
        // DeviceSerial starts with LAN_.
        Assert.StartsWith("LAN_", refusal.Metadata["DeviceSerial"].ToString());

        // The heartbeat runs once a minute: the server asks, the client answers with its id.
        app.Expect("REQUEST_LICENSE_EXPIRE", 75);
        // The 75-second wait above leaves room for one full heartbeat period. The answer carries
        // the same id the client sent in CLIENTINFO.
        await app.SendAsync("RESPONSE_LICENSE_EXPIRE", new Dictionary<string, object> { { "id", clientId } });

        app.Client.Disconnect(logoutToServer: true);
        // The observer waits for the disconnect log line before asking, so the list shows one
        // connection left and no seat in use.
        observer.ExpectLog("Client disconnected");
        await observer.SendAsync("ClientList", null);
        var info = observer.Expect("RESPONSE_SERVER_INFO");
        Assert.Equal(1, TestClient.Int(info, "Connections"));
        Assert.Equal(0, TestClient.Int(info, "InUse"));
    }

    [Fact]
    public async Task HeartbeatAnswerWithoutAnIdLeavesTheServerRunning()
    {
        using var server = new LlsProcess();
        using (var app = new TestClient(server.Port))
        {
            // The answer has only a Version key and no id. The probe afterwards checks that such a
            // message does not bring the server down.
            await app.SendAsync("RESPONSE_LICENSE_EXPIRE", new Dictionary<string, object> { { "Version", "1" } });
            // The pause gives the server time to handle the message before the connection is
            // closed.
            await Task.Delay(2000);
        }

        using var probe = new TestClient(server.Port);
        SyncResponse answer = await probe.Client.SendAndWaitAsync(5000, "IsOnline");
        Assert.Equal("Okay", answer.Metadata["IsOnline"].ToString());
    }
}

public class TeamsGateTests
{
    [Fact]
    public async Task TeamsRequestsAreRefusedWithoutTheTeamsAddOn()
    {
        using var server = new LlsProcess();
        using var app = new TestClient(server.Port);

        await app.SendAsync("REQUEST_USER_LOGIN", new Dictionary<string, object>
        {
            { "Username", "admin" }, { "Password", "admin" }, { "MACAddress", "00:11:22:33:44:55" },
            { "IPAddress", "127.0.0.1" }, { "IsAutoLogin", false }
        });
        // The refusal is 403 even with the default admin credentials. These replies use a
        // capitalised "Status" key, unlike the lower-case "status" on the admin replies.
        Assert.Equal(403, TestClient.Int(app.Expect("RESPONSE_USER_LOGIN"), "Status"));

        await app.SendAsync("REQUEST_LIST_USERS", new Dictionary<string, object> { { "SessionToken", "none" } });
        Assert.Equal(403, TestClient.Int(app.Expect("RESPONSE_LIST_USERS"), "Status"));

        await app.SendAsync("REQUEST_GET_TEAM_MEMBERS", new Dictionary<string, object> { { "SessionToken", "none" }, { "TeamId", 1 } });
        Assert.Equal(403, TestClient.Int(app.Expect("RESPONSE_GET_TEAM_MEMBERS"), "Status"));

        await app.SendAsync("REQUEST_REGISTER_DATABASE", new Dictionary<string, object>
        {
            { "SessionToken", "none" }, { "DatabaseUUID", Guid.NewGuid().ToString() }, { "DatabaseName", "Shared" },
            { "Port", 9001 }, { "HostIP", "127.0.0.1" }
        });
        Assert.Equal(403, TestClient.Int(app.Expect("RESPONSE_REGISTER_DATABASE"), "Status"));
    }
}

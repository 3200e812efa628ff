using elvezo.Permission;

namespace License.Tests;

/// <summary>The app's permission calls reach the native library (its stand-in) and return.</summary>
public class PermissionTests
{
    [Fact]
    public void PermissionCallsReturn()
    {
        Assert.True(Permission.CheckAccessibility(true));
        Assert.True(Permission.CheckLocalNetworkPermission("127.0.0.1", 9000));
        Assert.Equal(0, Permission.IsProgramRunning(1, true));
        Permission.SetClipboardFile("/tmp/a.wav");
        Permission.PushClipboardFile();
        Permission.ClearCliboardFile();
    }
}

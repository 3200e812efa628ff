using elvezo.Helper;
using Xunit;

namespace Helper.Tests;

public class ProcessCmdShellTests
{
    [Fact]
    public void Arguments_reach_the_program_as_written_with_no_shell_between()
    {
        // A shell would run the $(...) and hand on its output (an "oddX.db" file name).
        Assert.Equal("odd$(echo X).db", ProcessCmd.ExecuteCommand("echo", new[] { "odd$(echo X).db" }).Trim());
        Assert.Equal("odd$(echo X).db; true", ProcessCmd.ExecuteCommand("echo \"odd$(echo X).db; true\"").Trim());
    }
}

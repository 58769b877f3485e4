using Xunit;

namespace CameraStation.OnlineInstaller.Tests;

/// <summary>
/// The exit codes of the whole program, run headless in a process of its own. Outside Windows an
/// exit code is a byte, so -1 shows as 255.
/// </summary>
[Collection(nameof(InstallerFixture))]
public class ExitCodeTests
{
    [Theory]
    [InlineData("active", -1)]
    [InlineData("unknown", 2)]
    public void Close_ExitsWithMinusOneOnWelcomeAndTwoAfterAFailure(string track, int exitCode)
    {
        Assert.Equal(exitCode & 0xFF, HeadlessProgram.Run("Close", track));
    }

    /// <summary>
    /// A process here exits with one byte, so msiexec's 1602, 1641 and 3010 cannot arrive.
    /// </summary>
    [Theory]
    [InlineData("0", 0)]
    [InlineData("1603", 2)]
    public void Install_ExitsWithTheResultThatMsiexecsCodeDecides(string msiexecExitCode, int exitCode)
    {
        Assert.Equal(exitCode & 0xFF, HeadlessProgram.Run("Next", "beta", msiexecExitCode));
    }
}

/*
 * Tests Options.Parse on accepted and refused command lines. It also checks that Program.Main
 * turns a refused line into the BadArguments exit code instead of letting the exception escape.
 */
using MinoLor.Setup;
using Xunit;

namespace MinoLor.Tests;

/// <summary>The command line: what <see cref="Options.Parse"/> accepts and what Main answers to wrong options.</summary>
public class OptionsTests
{
    [Fact]
    public void InstallDirTakesTheRestOfTheLine()
    {
        // /D= takes the rest of the line, so the split pieces rejoin with a space and the quotes
        // are dropped, giving C:\Program Files\MinoLor.
        var o = Options.Parse(["/S", "/D=\"C:\\Program", "Files\\MinoLor\""]);
        Assert.True(o.Silent);
        Assert.Equal(@"C:\Program Files\MinoLor", o.InstallDir);
        // Switches match regardless of case.
        var u = Options.Parse(["/uninstall", "/s", "/PURGE", "--uninstall-id=0123456789abcdef"]);
        Assert.True(u is { Uninstall: true, Silent: true, Purge: true, UninstallId: "0123456789abcdef" });
        Assert.True(Options.Parse(["/recover-update", "--no-launch"]) is { RecoverUpdate: true, NoLaunch: true });
    }

    /// <summary>
    /// Each line throws ArgumentException: unknown or empty switches, /apply-update without
    /// --request, two modes at once, a modifier without its mode, and a bad uninstall id or
    /// uninstaller path.
    /// </summary>
    [Theory]
    [InlineData("/bogus")]
    [InlineData("/D=")]
    [InlineData("/apply-update")]
    [InlineData("/apply-update", "--request", "r.json", "/recover-update")]
    [InlineData("/recover-update", "/uninstall")]
    [InlineData("/recover-update", "/D=C:\\x")]
    [InlineData("--no-launch")]
    [InlineData("--payload", "p.zip")]
    [InlineData("--request")]
    [InlineData("/uninstall", "--uninstall-id=../x")]
    [InlineData("--uninstall-id=0123456789abcdef")]
    [InlineData("/uninstall", "--uninstaller=C:\\x\\other.exe")]
    public void WrongOptionsAreRefused(params string[] args) =>
        Assert.Throws<ArgumentException>(() => Options.Parse(args));

    [Fact]
    public void MainAnswersWrongOptionsWithExitCodeTwo()
    {
        Assert.Equal((int)SetupExit.BadArguments, Program.Main(["/S", "/bogus"]));
    }
}

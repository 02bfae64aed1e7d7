/*
 * Drives Elevation with a fake starter that records each command line and returns a chosen
 * ElevatedRun, so no real process starts.
 */
using MinoLor.Setup;
using Xunit;

namespace MinoLor.Tests;

/// <summary>Who relaunches elevated, and what the standard user's process answers for the elevated child.</summary>
public class ElevationTests
{
    [Fact]
    public void AStandardUserRelaunchesElevatedOnceAndReportsTheChild()
    {
        var install = Options.Parse(["/S"]);
        var calls = new List<string>();
        ElevatedRun Starter(string exe, string args, ElevatedRun run) { calls.Add(exe + " " + args); return run; }

        // Already elevated, the call returns null and the starter is not called.
        Assert.Null(Elevation.RelaunchIfNeeded(install, ["/S"], elevated: true, (e, a) => Starter(e, a, new(ElevatedStart.Exited, 0)), "setup.exe"));
        Assert.Equal(Elevation.Need.Relaunch, Elevation.Decide(Options.Parse(["/recover-update"]), elevated: false));
        Assert.Empty(calls);

        Assert.Equal(5, Elevation.RelaunchIfNeeded(install, ["/S", "/D=C:\\My Apps"], false,
            (e, a) => Starter(e, a, new(ElevatedStart.Exited, 5)), @"C:\x\setup.exe"));
        // An argument with a space is quoted and --elevated is appended. The child's exit code 5
        // is what the call returns.
        Assert.Equal([@"C:\x\setup.exe /S ""/D=C:\My Apps"" --elevated"], calls);
        Assert.Equal((int)SetupExit.ElevationRefused, Elevation.RelaunchIfNeeded(install, ["/S"], false,
            (e, a) => Starter(e, a, new(ElevatedStart.Declined, 0)), "setup.exe"));
        // A relaunched child that still is not elevated does not start another.
        Assert.Equal((int)SetupExit.ElevationRefused, Elevation.RelaunchIfNeeded(Options.Parse(["/S", "--elevated"]),
            ["/S", "--elevated"], false, (e, a) => Starter(e, a, new(ElevatedStart.Exited, 0)), "setup.exe"));
        // The Exited-5 and Declined cases reached the starter. The child already marked --elevated
        // never did.
        Assert.Equal(2, calls.Count);
    }
}

namespace MinoLor.Setup;

/// <summary>
/// How an attempt to start the elevated setup process ended.
/// </summary>
internal enum ElevatedStart
{
    Exited,
    Declined,
    Failed,
}

/// <summary>
/// Whether this process runs with administrator rights, and the elevated relaunch of a standard user's setup.
/// </summary>
internal static class Elevation
{
    internal enum Need
    {
        GoOn,
        Relaunch,
    }

    private const string ElevatedFlag = "--elevated";
    private const int ErrorCancelled = 1223;

    public static bool IsElevated()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(identity)
            .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    /// <summary>A standard user relaunches elevated; elevated, sandbox test and default-app runs go on.</summary>
    public static Need Decide(Options o, bool elevated) =>
        elevated || o.SandboxRoot is not null || o.SetDefault ? Need.GoOn : Need.Relaunch;

    /// <summary>Null: go on in this process. Else the elevated child's exit code, or
    /// <see cref="SetupExit.ElevationRefused"/> when elevation was declined.</summary>
    public static int? RelaunchIfNeeded(Options o, string[] args, bool elevated,
        Func<string, string, ElevatedRun> starter, string exe)
    {
        if (Decide(o, elevated) == Need.GoOn) return null;
        // An elevated relaunch that still is not elevated must not start another one.
        if (o.ElevatedRelaunch) return (int)SetupExit.ElevationRefused;
        var run = starter(exe, CommandLine.Join(args.Append(ElevatedFlag)));
        return run.Start switch
        {
            ElevatedStart.Exited => run.ExitCode,
            ElevatedStart.Declined => (int)SetupExit.ElevationRefused,
            _ => (int)SetupExit.Failed,
        };
    }

    /// <summary>Starts <paramref name="exe"/> with the <c>runas</c> verb and waits for it.</summary>
    public static ElevatedRun RunAs(string exe, string arguments)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            if (process is null) return new ElevatedRun(ElevatedStart.Failed, (int)SetupExit.Failed);
            process.WaitForExit();
            return new ElevatedRun(ElevatedStart.Exited, process.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return new ElevatedRun(e.NativeErrorCode == ErrorCancelled ? ElevatedStart.Declined : ElevatedStart.Failed,
                (int)SetupExit.ElevationRefused);
        }
    }
}

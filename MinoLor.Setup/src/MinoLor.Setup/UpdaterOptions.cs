using MinoLor.Update;

namespace MinoLor.Setup;

/// <summary>What one updater run works with: its update areas, the running build, how it reaches the server and
/// starts the app, and the timeouts and retries that fit an app's start.</summary>
internal sealed record UpdaterOptions
{
    public required UpdateLocations Machine { get; init; }
    public UpdateLocations? User { get; init; }
    public required UpdateSettings Settings { get; init; }
    public required string RecoveryCommand { get; init; }
    public required Func<CancellationToken, LatestManifest> FetchLatest { get; init; }
    /// <summary>
    /// Defaults to the RID of the running build, so the manifest entry for this machine's
    /// architecture is the one chosen.
    /// </summary>
    public string Rid { get; init; } = UpdateRuntime.CurrentRid;
    public bool ShowProgress { get; init; }

    /// <summary>Starts the installed app: exe, working folder, arguments; null when it could not start.</summary>
    public Func<string, string, IReadOnlyList<string>, AppProcess?> StartApp { get; init; } = AppProcess.StartUnelevated;

    public TimeSpan AppExitTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan RecoveryWait { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan CheckTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan UiTimeout { get; init; } = TimeSpan.FromSeconds(90);
    /// <summary>
    /// With the defaults a held folder is tried 20 times, 500 ms apart, which gives about 9.5
    /// seconds (19 waits) before giving up.
    /// </summary>
    public int RenameAttempts { get; init; } = 20;
    public TimeSpan RenameDelay { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Copy the staged folder beside the install instead of renaming it across.</summary>
    public bool ForceCopy { get; init; }

    /// <summary>Skips binding the staged build identity to release.json (a release without the app's metadata).</summary>
    public bool SkipBuildIdentity { get; init; }

    /// <summary>Called at each named step of a swap; a test throws from it to simulate a crash there.</summary>
    public Action<string>? Fault { get; init; }
}

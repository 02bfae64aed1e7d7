/*
 * Tests Updater.Apply and Updater.Recover against a sandbox install from SetupSandbox. The
 * constructor installs the app, stages release 1.0.0 into the user area with its archive kept, and
 * writes a request for it, so every test starts with a ready release and a request. Options fakes
 * the server with the in-memory manifest and plays the app with a cmd.exe that exits at once. It
 * writes a health record for the request's nonce only when healthy is set. _started records the
 * arguments of each start in order, and Status reads the outcome stored in the machine area.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using MinoLor.Setup;
using MinoLor.Update;
using Xunit;

namespace MinoLor.Tests;

/// <summary>Applying a staged release to an install and recovering an interrupted swap, through <see cref="Updater"/>.</summary>
public class UpdaterTests : SetupSandbox
{
    private readonly UpdateLocations _user;
    private readonly UpdateLocations _machine;
    private readonly LatestManifest _latest;
    /// <summary>
    /// Holds the arguments of each app start, joined by spaces; an empty string stands for a start
    /// with no arguments.
    /// </summary>
    private readonly List<string> _started = [];

    public UpdaterTests()
    {
        // The install has to exist before the request is written, because the request names
        // Env.InstallDir as its target.
        Installer.Install(Env, AppPayload);
        _user = new UpdateLocations(Env.UpdatesDir);
        _machine = new UpdateLocations(Env.MachineUpdatesDir);
        var archive = TestFiles.ReleaseZip(TestFiles.ReleaseFiles());
        var ready = TestFiles.Stage(_user, archive, keepArchive: true);
        _latest = TestFiles.Latest(archive);
        UpdateRequestStore.WriteRequest(_user, new UpdateRequest(UpdateRequest.CurrentSchema, TestFiles.Version, TestFiles.Sequence,
            Env.InstallDir, ready.Folder, true, "nonce-0123456789", 0, [], -1, DateTimeOffset.UtcNow));
    }

    /// <summary>The app is another program: a short-lived process plays it, and reports healthy when asked to.</summary>
    private UpdaterOptions Options(bool healthy, Action<string>? fault = null) => new()
    {
        Machine = _machine,
        User = _user,
        Settings = new UpdateSettings { Version = "0.9.0", Sequence = 0 },
        RecoveryCommand = "recover",
        FetchLatest = _ => _latest,
        Fault = fault,
        RenameAttempts = 2,
        RenameDelay = TimeSpan.FromMilliseconds(50),
        CheckTimeout = TimeSpan.FromSeconds(20),
        StartApp = (exe, dir, args) =>
        {
            // The arguments are recorded before the process starts, so a start that later fails is
            // still listed.
            _started.Add(string.Join(' ', args));
            var app = AppProcess.StartUnelevated(Path.Combine(Environment.SystemDirectory, "cmd.exe"), dir, ["/c", "exit", "0"]);
            // Only a check start or a health start whose second argument is the nonce writes
            // health. The reason is "check" for the first and "ui" for the second, and a plain
            // restart writes nothing.
            if (healthy && args is ["--update-check" or "--update-health", var nonce, ..])
                UpdateRequestStore.WriteHealth(_user, new UpdateHealth(nonce, TestFiles.Version, app!.Id,
                    args[0] == "--update-check" ? "check" : "ui", DateTimeOffset.UtcNow));
            return app;
        },
    };

    /// <summary>
    /// Returns null when no status has been written.
    /// </summary>
    private string? Status() => UpdateStateStore.ReadStatus(_machine)?.Outcome;

    [Fact]
    public void ApplySwapsInTheReleaseAndCommitsAfterTheStartCheck()
    {
        // A file that the release does not contain must survive the swap.
        File.WriteAllText(Path.Combine(Env.InstallDir, "mine.txt"), "user");
        Assert.Equal(UpdaterOutcome.Committed, Updater.Apply(Env, _user.RequestFile, Options(healthy: true)));

        Assert.Equal("hello", File.ReadAllText(Path.Combine(Env.InstallDir, "docs", "readme.txt")));
        Assert.Equal("user", File.ReadAllText(Path.Combine(Env.InstallDir, "mine.txt")));
        // The install manifest now lists the release's files with Windows separators.
        Assert.Contains("docs\\readme.txt", File.ReadAllLines(Path.Combine(Env.InstallDir, Installer.ManifestName)));
        Assert.False(Directory.Exists(Env.PreviousDir));
        // The start check's window is the restarted app: nothing else is started.
        Assert.Equal(["--update-check nonce-0123456789", "--update-health nonce-0123456789"], _started);
        Assert.Equal("Committed", Status());
        // After the commit, the registry shows the new version, the recovery command is cleared,
        // and the pending file and the machine copy of the request are gone.
        Assert.Equal(TestFiles.Version, Registry(Registrar.UninstallPath, "DisplayVersion"));
        Assert.Null(Registrar.ReadRecovery(Env));
        Assert.False(File.Exists(_machine.PendingFile));
        Assert.False(File.Exists(_machine.RequestFile));
    }

    [Fact]
    public void AFailedStartCheckRollsBackAndMarksTheVersionFailed()
    {
        var installed = Registry(Registrar.UninstallPath, "DisplayVersion");
        // The manifest is reduced to one line, so the test can tell that the rollback restores it
        // exactly.
        File.WriteAllText(Path.Combine(Env.InstallDir, Installer.ManifestName), "MinoLor.exe");
        Assert.Equal(UpdaterOutcome.RolledBack, Updater.Apply(Env, _user.RequestFile, Options(healthy: false)));

        Assert.Equal("app 0.9", File.ReadAllText(Env.AppExePath));
        Assert.False(Directory.Exists(Path.Combine(Env.InstallDir, "docs")));
        // One check start of the new version is followed by one plain restart of the old version.
        Assert.Equal(["--update-check nonce-0123456789", ""], _started); // the old version restarted once
        Assert.True(UpdateStateStore.ReadFailed(_machine).Contains(TestFiles.Version));
        // Apply returns RolledBack, while the stored status records VersionDiscarded.
        Assert.Equal(nameof(UpdaterOutcome.VersionDiscarded), Status());
        Assert.Equal(installed, Registry(Registrar.UninstallPath, "DisplayVersion"));
        Assert.Equal(["MinoLor.exe"], File.ReadAllLines(Path.Combine(Env.InstallDir, Installer.ManifestName)));
        Assert.Null(Registrar.ReadRecovery(Env));
        Assert.False(File.Exists(_machine.PendingFile));
        // No temporary "install.*-*" folder is left under Base.
        Assert.Empty(Directory.GetDirectories(Base, "install.*-*"));

        // The same version is refused from now on.
        Assert.Equal(UpdaterOutcome.Refused, Updater.Apply(Env, _user.RequestFile, Options(healthy: true)));
    }

    [Fact]
    public void RecoverUndoesASwapInterruptedAfterTheNewFolderMovedIn()
    {
        var crash = new InvalidOperationException("crash");
        // The Fault callback is called at named points in the swap. Throwing at "new-moved" plays
        // a crash, and the same exception object escapes Apply.
        Assert.Same(crash, Assert.Throws<InvalidOperationException>(() =>
            Updater.Apply(Env, _user.RequestFile, Options(true, point => { if (point == "new-moved") throw crash; }))));
        // The crash leaves the phase at MovingNew, the recovery command registered and the
        // previous folder in place.
        Assert.Equal(SwapPhase.MovingNew, UpdateStateStore.ReadPending(_machine)!.Phase);
        Assert.Equal("recover", Registrar.ReadRecovery(Env));
        Assert.True(Directory.Exists(Env.PreviousDir));

        // Recover puts back the old app and clears all three traces; a second call then finds
        // nothing to do.
        Assert.Equal(UpdaterOutcome.Aborted, Updater.Recover(Env, Options(healthy: true)));
        Assert.Equal("app 0.9", File.ReadAllText(Env.AppExePath));
        Assert.False(Directory.Exists(Env.PreviousDir));
        Assert.Null(UpdateStateStore.ReadPending(_machine));
        Assert.Null(Registrar.ReadRecovery(Env));
        Assert.Equal(UpdaterOutcome.NothingToDo, Updater.Recover(Env, Options(healthy: true)));
    }

    [Fact]
    public void ApplyRefusesARequestThatDoesNotMatchTheInstallOrTheServer()
    {
        var o = Options(healthy: true);
        // An installed sequence of 1 no longer matches the request's starting point, so Apply
        // refuses.
        Assert.Equal(UpdaterOutcome.Refused, Updater.Apply(Env, _user.RequestFile, o with { Settings = o.Settings with { Sequence = 1 } }));
        // The server announcing sequence 2 disagrees with the request for sequence 1.
        Assert.Equal(UpdaterOutcome.Refused, Updater.Apply(Env, _user.RequestFile, o with { FetchLatest = _ => _latest with { Sequence = 2 } }));
        // A network failure gives Aborted, which differs from Refused.
        Assert.Equal(UpdaterOutcome.Aborted, Updater.Apply(Env, _user.RequestFile,
            o with { FetchLatest = _ => throw new UpdateException(UpdateError.Network) }));
        using (UpdateLock.TryAcquire(_machine))
            Assert.Equal(UpdaterOutcome.Busy, Updater.Apply(Env, _user.RequestFile, o));

        // A machine folder that everyone may change is refused, not taken for busy.
        var machine = new DirectoryInfo(_machine.Root);
        // Everyone is granted Modify on the machine folder.
        var acl = machine.GetAccessControl();
        acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            FileSystemRights.Modify, AccessControlType.Allow));
        machine.SetAccessControl(acl);
        Assert.Equal(UpdaterOutcome.Refused, Updater.Apply(Env, _user.RequestFile, o));
        // The refused Apply leaves the old app in place.
        Assert.Equal("app 0.9", File.ReadAllText(Env.AppExePath));
    }
}

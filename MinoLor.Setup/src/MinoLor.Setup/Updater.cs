using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using MinoLor.Update;

namespace MinoLor.Setup;

/// Applies a prepared update while the app is closed. Every step is journalled (pending.json) and
/// a RunOnce recovery command finishes or undoes an interrupted swap. Before the old folder moves,
/// a failure leaves the old version in place; once the new version passes its start check, it is
/// committed.
internal static partial class Updater
{
    internal const string StageCheck = "check";
    internal const string StageUi = "ui";
    private const string Interrupted = "interrupted";
    public const string UninstallCopyPrefix = "uninstall-";
    /// <summary>
    /// 8 to 64 letters, digits or hyphens. The nonce is passed to the app on its command line.
    /// </summary>
    private static readonly Regex NoncePattern = new(@"^[A-Za-z0-9-]{8,64}$");

    /// The app asked for the update and has exited. Holds the machine lock for the whole swap, so a
    /// competing request is turned away as busy instead of running alongside it.
    public static UpdaterOutcome Apply(SetupEnvironment env, string requestPath, UpdaterOptions o)
    {
        var machine = o.Machine;
        UpdateRequest? req;
        UpdaterOutcome outcome;
        // The lock is released at the end of this block, so a relaunched app starts outside it.
        using (var machineLock = OpenMachine(env, o, out var untrusted))
        {
            if (untrusted) return UpdaterOutcome.Refused;
            if (machineLock is null) return UpdaterOutcome.Busy;
            // Recovery takes over here: the new request is not read and no status is written for
            // it.
            if (File.Exists(machine.PendingFile))
                // A previous apply was interrupted; finish or undo it before starting another.
                return RecoverLocked(env, o);
            // Without a user location there is no request to read.
            req = o.User is { } user ? UpdateRequestStore.ReadRequest(requestPath) : null;
            outcome = ApplyLocked(env, req, o, out var reason, out var discard);
            Log(machine, $"apply {req?.Version}: {outcome}" + (reason is null ? "" : " " + reason));
            // NothingToDo has nothing to report, and RolledBack was already reported by RollBack
            // (as RolledBack or VersionDiscarded).
            if (req is not null && outcome != UpdaterOutcome.NothingToDo && outcome != UpdaterOutcome.RolledBack)
                Status(machine, req.Version, req.Sequence, outcome, reason, discard);
        }
        // A committed update's app already runs: the start check's window.
        var restart = req is not null && req.Restart && outcome is UpdaterOutcome.Aborted or UpdaterOutcome.RolledBack;
        if (restart) LaunchApp(env, req!, o);
        return outcome;
    }

    /// <summary>
    /// RunOnce and startup recovery. Returns busy when another holder has the machine lock.
    /// </summary>
    public static UpdaterOutcome Recover(SetupEnvironment env, UpdaterOptions o, bool launchApp = false)
    {
        UpdateRequest? req;
        UpdaterOutcome outcome;
        using (var machineLock = OpenMachine(env, o, out var untrusted))
        {
            if (untrusted) return UpdaterOutcome.Refused;
            if (machineLock is null) return UpdaterOutcome.Busy;
            req = UpdateRequestStore.ReadRequest(o.Machine.RequestFile);
            // Pid 0 skips the pid wait and only scans for processes running from the install
            // folder.
            WaitForApp(0, InstallPath(env), o.RecoveryWait);
            outcome = RecoverLocked(env, o);
        }
        if (launchApp)
        {
            if (req is not null && req.Restart) LaunchApp(env, req, o);
            else StartApp(env, o, []);
        }
        return outcome;
    }

    /// Opens and locks the machine folder; an untrusted folder is reported apart from a busy one.
    private static UpdateLock? OpenMachine(SetupEnvironment env, UpdaterOptions o, out bool untrusted)
    {
        untrusted = false;
        try
        {
            // Null means another holder has the lock (busy). An UpdateException means the folder
            // failed the trust check.
            return MachineDir.Open(o.Machine, env.TrustedWriters, env.MachineGrantees);
        }
        catch (UpdateException)
        {
            untrusted = true;
            return null;
        }
    }

    private static UpdaterOutcome ApplyLocked(SetupEnvironment env, UpdateRequest? req, UpdaterOptions o,
        out string? reason, out bool discard)
    {
        var machine = o.Machine;
        var user = o.User;
        reason = null;
        discard = false;

        // ---- The request must match this install and the ready release ------------------------
        if (user is null || req is null || req.SchemaVersion != UpdateRequest.CurrentSchema || req.Version is null || !LatestManifest.IsValidVersion(req.Version))
        {
            reason = "request";
            return UpdaterOutcome.Refused;
        }
        var install = InstallPath(env);
        if (req.InstallDir is null || !SamePath(Full(req.InstallDir), install))
        {
            reason = "request install dir";
            return UpdaterOutcome.Refused;
        }
        // The request, ready.json and this path derived from the user location must all name the
        // same folder.
        var readyExpected = Full(user.Ready(req.Version));
        if (req.ReadyFolder is null || !SamePath(Full(req.ReadyFolder), readyExpected))
        {
            reason = "request ready folder";
            return UpdaterOutcome.Refused;
        }
        // ready.json must name the same release and folder.
        var ready = UpdateStateStore.ReadReady(user);
        if (ready is null || !string.Equals(ready.Version, req.Version, StringComparison.Ordinal)
            || ready.Sequence != req.Sequence || ready.Folder is null || !SamePath(Full(ready.Folder), readyExpected))
        {
            reason = "ready.json";
            return UpdaterOutcome.Refused;
        }

        // ---- The release must still be newer than what is installed ---------------------------
        if (UpdateStateStore.ReadFailed(user, machine).Contains(req.Version))
        {
            reason = "failed before";
            discard = true;
            return UpdaterOutcome.Refused;
        }
        // The sequence orders releases. Installed 12 refuses request 12 or lower, and a request 13
        // that repeats the installed version string is refused too.
        if (req.Sequence <= o.Settings.Sequence
            || string.Equals(req.Version, o.Settings.Version, StringComparison.OrdinalIgnoreCase))
        {
            // Never downgrade, even with a signed manifest.
            reason = "not newer than installed";
            discard = true;
            return UpdaterOutcome.Refused;
        }
        if (!Directory.Exists(install) || !Installer.LooksLikeInstallDir(install))
        {
            reason = "install folder";
            return UpdaterOutcome.Refused;
        }
        try { FolderOps.RejectReparsePoints(install); }
        catch (UpdateException) { reason = "reparse point in install"; return UpdaterOutcome.Refused; }
        // The swap runs elevated and executes this folder. Refuse one a standard user could have
        // changed.
        if (!MachineDir.IsTrusted(install, env.TrustedWriters, out var untrustedBy))
        {
            reason = "install folder not admin-only: " + untrustedBy;
            return UpdaterOutcome.Refused;
        }

        // ---- The old process must be gone; if it does not leave in time, the install is left
        // untouched. -------------------------------------------------------------------------------
        if (!WaitForApp(req.AppPid, install, o.AppExitTimeout))
            return UpdaterOutcome.AppRunning;

        // ---- A fresh signed manifest. Never trust the request body to say what is being
        // downloaded. ------------------------------------------------------------------------------
        LatestManifest latest;
        try { latest = o.FetchLatest(CancellationToken.None); }
        catch (Exception e) when (e is UpdateException or HttpRequestException or IOException
            or OperationCanceledException)
        {
            reason = "latest.json " + e.Message;
            return UpdaterOutcome.Aborted;
        }
        var archive = latest.For(o.Rid);
        // A manifest without an archive for this runtime, or with a different version or sequence,
        // discards the request.
        if (archive is null || latest.Version != req.Version || latest.Sequence != req.Sequence)
        {
            reason = $"server offers {latest.Version}/{latest.Sequence}";
            discard = true;
            return UpdaterOutcome.Refused;
        }

        // Drop machine work files left by an earlier request.
        ClearMachineWork(machine);

        using var progress = o.ShowProgress && req.Restart ? ProgressWindow.Show() : null;
        // 4 random bytes give 8 lowercase hex characters, as TagPattern requires, e.g. siblings
        // "<install>.new-1a2b3c4d".
        var tag = RandomHex(4);
        // The nonce comes from the request; a missing or malformed one is replaced by a random one.
        var healthNonce = req.Nonce is { } rn && NoncePattern.IsMatch(rn) ? rn : RandomHex(16);
        var stagedDir = Full(machine.Ready(req.Version));
        var p = new PendingSwap(SwapPhase.Verify, req.Version, req.Sequence, install, stagedDir,
            env.PreviousDir, tag, healthNonce, DateTimeOffset.UtcNow);

        // While phase=Verify nothing has moved, and a failure ends the op with the old version
        // running.
        if (!Journal(env, o, p)) { reason = "journal"; AbortBeforeMove(env, p, o); return UpdaterOutcome.Aborted; }

        ReleaseManifest release;
        try
        {
            // Copy the archive into machine storage and stage it there while the app is closed.
            UpdateRequestStore.WriteRequest(machine, req, MachineDir.PrivateFile(env.MachineGrantees));
            var ownArchive = machine.Download(archive.Archive);
            // Reads from the user's download and writes into a fresh private machine folder,
            // capped at the manifest size.
            CopyArchive(user.Download(archive.Archive), ownArchive, archive.Size, env.MachineGrantees);
            Fault(o, "archive-copied");

            UpdateStager.Stage(ownArchive, latest, archive, machine, CancellationToken.None,
                !o.SkipBuildIdentity, false, true);
            release = ReleaseManifest.Parse(File.ReadAllBytes(Path.Combine(stagedDir, "release.json")));
            // The manifest lists every release file and release.json itself.
            Installer.WriteManifest(stagedDir, release.Files.Select(f => f.Path).Append("release.json"));
            Fault(o, "verified");

            // When the staged folder cannot simply be renamed into place, build a verified sibling
            // of the install folder first; the swap is the only step that touches the real path.
            if (o.ForceCopy || !FolderOps.SameVolume(stagedDir, install))
            {
                var built = NewDir(install, tag);
                CopyTree(stagedDir, built);
                Verify(built, release, o);
                // The journal must name the sibling, or ValidPending and recovery would still look
                // for the machine ready folder.
                p = p with { StagedDir = built };
                // Thrown as IOException so the catch below aborts without discarding the version.
                if (!Journal(env, o, p)) throw new IOException("journal");
                Fault(o, "copied");
            }
        }
        catch (UpdateException e)
        {
            reason = "verify " + e.Message;
            AbortBeforeMove(env, p, o);
            discard = true; // a release that does not verify is dead, not merely refused
            return UpdaterOutcome.Refused;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            reason = "verify io " + e.Message;
            AbortBeforeMove(env, p, o);
            return UpdaterOutcome.Aborted;
        }

        // ---- Recovery must be registered BEFORE anything moves --------------------------------
        p = p with { Phase = SwapPhase.RunOnceRegistered };
        if (!Journal(env, o, p)) { AbortBeforeMove(env, p, o); reason = "journal"; return UpdaterOutcome.Aborted; }
        Registrar.RegisterRecovery(env, o.RecoveryCommand);
        Fault(o, "runonce");

        // ---- Discard the old rollback slot if there is one ------------------------------------
        if (Directory.Exists(p.PreviousDir))
        {
            // Renaming the old slot aside first means a held file can only fail the rename, not
            // leave .previous half deleted.
            var discarded = DiscardDir(install, tag);
            if (!Rename(p.PreviousDir, discarded, o))
            {
                // Nothing has moved and the new version has not run, so this is a clean abort.
                // Retry later rather than spending the version.
                AbortBeforeMove(env, p, o);
                reason = "previous held";
                return UpdaterOutcome.Aborted;
            }
            Fault(o, "previous-discarded");
            // Best effort. A leftover ".discard-<tag>" is removed again by CleanSiblings.
            FolderOps.TryDeleteTree(discarded);
        }

        // Journalled before the rename, so recovery after a crash here puts .previous back if
        // install is gone.
        p = p with { Phase = SwapPhase.MovingOld };
        if (!Journal(env, o, p)) { AbortBeforeMove(env, p, o); reason = "journal"; return UpdaterOutcome.Aborted; }

        // ---- Move the old out, then move the new in -------------------------------------------
        if (!Rename(install, p.PreviousDir, o))
        {
            AbortBeforeMove(env, p, o);
            reason = "install held";
            return UpdaterOutcome.Aborted;
        }
        Fault(o, "old-moved");

        p = p with { Phase = SwapPhase.MovingNew };
        if (!Journal(env, o, p))
        {
            // The old version is moved back before aborting. If that fails, pending.json stays at
            // MovingOld and the RunOnce entry stays, so recovery restores .previous.
            if (!Rename(p.PreviousDir, install, o)) return UpdaterOutcome.Failed;
            AbortBeforeMove(env, p, o);
            reason = "journal";
            return UpdaterOutcome.Aborted;
        }

        if (!Rename(p.StagedDir, install, o))
        {
            // The old version is intact in .previous — put it back and report.
            if (!Rename(p.PreviousDir, install, o)) return UpdaterOutcome.Failed;
            AbortBeforeMove(env, p, o);
            reason = "prepared held";
            return UpdaterOutcome.Aborted;
        }
        Fault(o, "new-moved");
        // User files are carried over from the old tree. A failure rolls back without a failed
        // reason, so the version is not marked failed.
        try { Installer.CopyUserFiles(p.PreviousDir, install); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            reason = "user files " + e.Message;
            return RollBack(env, p, o, null) ? UpdaterOutcome.RolledBack : UpdaterOutcome.Failed;
        }
        Fault(o, "user-files");

        // ---- Check that it starts. Failure moves the old tree back.
        p = p with { Phase = SwapPhase.Checking };
        if (!Journal(env, o, p)) { reason = "journal"; return RollBack(env, p, o, null) ? UpdaterOutcome.RolledBack : UpdaterOutcome.Failed; }

        // healthNonce is never null here, which the null-forgiving uses in HealthCheck rely on.
        var failed = HealthCheck(install, release.Version, healthNonce, req, user, o);
        Fault(o, "checked");
        if (failed is null)
        {
            Commit(env, p, o);
            return UpdaterOutcome.Committed;
        }
        reason = "start check failed: " + failed;
        // A failed start check is recorded as failed, so the next request for this version is
        // refused at the failed-list check.
        if (!RollBack(env, p, o, failed)) return UpdaterOutcome.Failed;
        return UpdaterOutcome.RolledBack;
    }

    private static void Verify(string folder, ReleaseManifest release, UpdaterOptions o)
    {
        ReleaseVerifier.VerifyFolder(folder, release, true, CancellationToken.None,
            !o.SkipBuildIdentity);
    }

    /// <summary>Copies the archive into machine storage, enforcing the size the manifest promised
    /// so the copy can never grow beyond it.</summary>
    private static void CopyArchive(string source, string destination, long size,
        IReadOnlyList<SecurityIdentifier> grantees)
    {
        if (!File.Exists(source))
            throw new UpdateException(UpdateError.ReleaseMissing, "archive", null);
        var directory = new DirectoryInfo(Path.GetDirectoryName(destination)!);
        // The download folder is deleted and created again private. One that cannot be deleted or
        // is not private stops the copy.
        if (directory.Exists && !FolderOps.TryDeleteTree(directory.FullName))
            throw new IOException("download folder in use: " + directory.FullName);
        directory.Create(MachineDir.Security(grantees, false));
        if (!MachineDir.IsPrivate(directory.FullName, grantees))
            throw new IOException("download folder not private: " + directory.FullName);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
            FileOptions.SequentialScan);
        // CreateNew fails if the file exists; the folder was just recreated empty.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            // Size 1000 with an archive of 1200 bytes throws once the running total passes 1000,
            // before that chunk is written.
            if (total > size)
                throw new UpdateException(UpdateError.SizeMismatch, "archive larger than the manifest", null);
            output.Write(buffer, 0, read);
        }
        // Flush(true) also flushes the OS buffers to disk before staging reads the file.
        output.Flush(true);
    }

    /// <summary>
    /// Waits for the swapped-in app to report this exact version and nonce. Returns null on success,
    /// otherwise why it failed.
    /// </summary>
    private static string? HealthCheck(string install, string version, string? nonce,
        UpdateRequest req, UpdateLocations user, UpdaterOptions o)
    {
        var exe = Path.Combine(install, "MinoLor.exe");

        // Phase 1: a headless start must exit cleanly and report itself within the timeout.
        using (var check = o.StartApp(exe, install, ["--update-check", nonce!]))
        {
            if (check is null) return "check-start";
            // The pid is taken before exit so the signal can be matched to this process.
            var checkPid = check.Id;
            if (!check.WaitForExit(o.CheckTimeout))
            {
                check.Kill();
                return "check-timeout";
            }
            if (check.ExitCode != 0) return "check-exit-" + check.ExitCode;
            // The health file must carry this nonce, pid, stage and version. An older signal does
            // not count.
            if (!Signalled(user, nonce!, version, checkPid, StageCheck)) return "check-no-signal";
        }

        // Phase 2: the real window must start and report itself.
        if (!req.Restart) return null; // No restart requested: the window check is skipped.
        var args = new List<string> { "--update-health", nonce! };
        args.AddRange(ReopenArgs(req));
        using var ui = o.StartApp(exe, install, args);
        if (ui is null) return "ui-start";
        var clock = Stopwatch.StartNew();
        while (true)
        {
            if (Signalled(user, nonce!, version, ui.Id, StageUi)) return null;
            if (ui.HasExited)
                return Signalled(user, nonce!, version, ui.Id, StageUi) ? null : "ui-exit-" + ui.ExitCode;
            if (clock.Elapsed > o.UiTimeout) { ui.Kill(); return "ui-timeout"; }
            // Polls every 100 ms until the signal, an exit or UiTimeout.
            Thread.Sleep(100);
        }
    }

    private static bool Signalled(UpdateLocations user, string nonce, string version, int pid,
        string stage)
    {
        var health = UpdateRequestStore.ReadHealth(user);
        // The nonce and stage compare exactly; the version compares without case.
        return health is not null && health.Nonce == nonce && health.Pid == pid
            && string.Equals(health.Stage, stage, StringComparison.Ordinal)
            && string.Equals(health.Version, version, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reopen arguments from the request: only files that still exist under a fully
    /// qualified path, with the active one last and its page number if it had one.</summary>
    private static IEnumerable<string> ReopenArgs(UpdateRequest req)
    {
        var files = req.Files ?? Array.Empty<UpdateRequestFile>();
        // An ActiveIndex outside the list means no file is active.
        var active = req.ActiveIndex >= 0 && req.ActiveIndex < files.Count ? files[req.ActiveIndex] : null;
        var valid = files.Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Path)
                                     && Path.IsPathFullyQualified(f.Path) && File.Exists(f.Path))
                         .OrderBy(f => ReferenceEquals(f, active) ? 1 : 0).ToList();
        if (valid.Count == 0) yield break;
        // "--page N" is emitted only if the active file survived the filter and its page is above
        // 1.
        if (valid[^1] is { } last && ReferenceEquals(last, active) && last.Page > 1)
        {
            yield return "--page";
            yield return last.Page.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        foreach (var file in valid) yield return file.Path;
    }

    // ---- Commit and rollback ------------------------------------------------------------------

    /// <summary>
    /// The point of no return. Records the new version, repairs the shell handlers, then removes
    /// the request, the work files, the sibling folders and the previous version.
    /// </summary>
    private static void Commit(SetupEnvironment env, PendingSwap p, UpdaterOptions o)
    {
        var machine = o.Machine;
        // Committing is journalled first, so recovery repeats Commit after a crash. Every later
        // step must be safe to run twice.
        p = p with { Phase = SwapPhase.Committing };
        Journal(env, o, p);
        // The size is passed in KiB, e.g. 5,242,880 bytes gives 5120. A read error gives 0.
        Registrar.UpdateVersion(env, p.Version, DirectorySize(p.InstallDir) / 1024);
        // Repair the shell handlers for the new version. A failure is only logged: the version is
        // already recorded.
        try { ShellHandlers.Deploy(env, p.Version); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { Log(machine, "shell handlers: " + e.Message); }
        Fault(o, "commit-registry");

        // The request's job is over; remove it along with the work files and sibling folders.
        TryDelete(machine.RequestFile);
        ClearMachineWork(machine);
        CleanSiblings(p);
        // A held .previous stays. ValidPending expects it at "<install>.previous", and the next
        // update discards it.
        if (!DeleteWithRetry(p.PreviousDir))
            Log(machine, "previous version folder held; the next update removes it");
        Fault(o, "commit-cleanup");

        Status(machine, p.Version, p.Sequence, UpdaterOutcome.Committed, null, false);
        // pending.json is deleted last, so a crash before this line repeats the commit.
        Registrar.UnregisterRecovery(env);
        TryDelete(machine.PendingFile);
        Log(machine, "committed " + p.Version);
    }

    /// <summary>
    /// Restore <c>.previous</c> so the old version is what runs.
    /// </summary>
    private static bool RollBack(SetupEnvironment env, PendingSwap p, UpdaterOptions o, string? failedReason)
    {
        var machine = o.Machine;
        // With a null reason the version is not added to the failed list.
        if (failedReason is not null)
        {
            try
            {
                UpdateStateStore.AddFailed(machine, new FailedVersion(
                    p.Version, p.Sequence, failedReason, DateTimeOffset.UtcNow));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or UpdateException)
            { Log(machine, "failed.json: " + e.Message); }
        }

        p = p with { Phase = SwapPhase.RollingBack };
        // A failed journal write is not fatal here: Checking, MovingNew and RollingBack all
        // recover through RollBack.
        Journal(env, o, p);

        var installDir = p.InstallDir;
        var failedDir = FailedDir(installDir, p.Tag);
        // If the new version occupies install, move it aside to the failed sibling first; if a
        // crash separated the two renames, finish restoring.
        var installExists = Directory.Exists(installDir);
        var previousExists = Directory.Exists(p.PreviousDir);
        // Both trees exist, so the new version holds install. Its processes are killed so the
        // rename is not blocked.
        if (installExists && previousExists)
        {
            KillRunning(installDir);
            if (!Rename(installDir, failedDir, o)) return false;
            Fault(o, "rollback-new-moved");
            installExists = false;
        }
        // Only .previous exists, so a crash fell between the two renames; restoring finishes it.
        if (!installExists)
        {
            // Returning false leaves pending.json and the RunOnce entry in place.
            if (!previousExists) { Log(machine, "rollback: neither install nor .previous exists"); return false; }
            if (!Rename(p.PreviousDir, installDir, o)) return false;
        }
        Fault(o, "rollback-restored");
        FolderOps.TryDeleteTree(failedDir);
        CleanSiblings(p);
        TryDelete(machine.RequestFile);
        ClearMachineWork(machine);
        // True for a version just added to the failed list or one already on it.
        var discard = UpdateStateStore.ReadFailed(machine).Contains(p.Version);
        Status(machine, p.Version, p.Sequence,
            discard ? UpdaterOutcome.VersionDiscarded : UpdaterOutcome.RolledBack, failedReason, false);
        Registrar.UnregisterRecovery(env);
        // pending.json is deleted last, so an interrupted rollback runs again.
        TryDelete(machine.PendingFile);
        Log(machine, "rolled back " + p.Version + (failedReason is null ? "" : ": " + failedReason));
        return true;
    }

    /// <summary>Undo everything before the swap was committed and leave the old version in place.</summary>
    private static void AbortBeforeMove(SetupEnvironment env, PendingSwap p, UpdaterOptions o)
    {
        // The install folder and .previous are left untouched; only work files, siblings, the
        // journal and RunOnce go.
        CleanSiblings(p);
        TryDelete(o.Machine.RequestFile);
        ClearMachineWork(o.Machine);
        Registrar.UnregisterRecovery(env);
        TryDelete(o.Machine.PendingFile);
        Log(o.Machine, $"aborted {p.Version} at {p.Phase}");
    }

    // ---- Recovery -----------------------------------------------------------------------------

    /// <summary>
    /// Finishes or undoes whatever a previous pass journalled, depending on the phase it reached.
    /// A journal that does not match this install is left alone.
    /// </summary>
    private static UpdaterOutcome RecoverLocked(SetupEnvironment env, UpdaterOptions o)
    {
        var machine = o.Machine;
        var install = InstallPath(env);
        var p = UpdateStateStore.ReadPending(machine);
        if (p is null)
        {
            if (File.Exists(machine.PendingFile))
            {
                // The journal itself is unreadable; put the install back if it can be.
                Log(machine, "recover: unreadable pending.json");
                // Restores only when install is missing and .previous looks like an install. A
                // failed rename keeps pending.json for another try.
                if (!Directory.Exists(install) && Installer.LooksLikeInstallDir(env.PreviousDir)
                                               && !Rename(env.PreviousDir, install, o))
                    return UpdaterOutcome.Failed;
                TryDelete(machine.PendingFile);
                TryDelete(machine.RequestFile);
                ClearMachineWork(machine);
                Registrar.UnregisterRecovery(env);
                return UpdaterOutcome.Aborted;
            }
            Registrar.UnregisterRecovery(env);
            return UpdaterOutcome.NothingToDo;
        }
        // A journal that does not match is left in place, and nothing is renamed or deleted.
        if (!ValidPending(p, install, machine))
        {
            Log(machine, "recover: pending.json does not match this install");
            return UpdaterOutcome.Failed;
        }
        Log(machine, $"recover {p.Version} from {p.Phase}");
        switch (p.Phase)
        {
            case SwapPhase.Verify:
            case SwapPhase.RunOnceRegistered:
            case SwapPhase.MovingOld:
                // Nothing moved yet, or the first rename was interrupted. If the old copy was left
                // under .previous, put it back first.
                if (!Directory.Exists(install) && (!Directory.Exists(p.PreviousDir)
                                                   || !Rename(p.PreviousDir, install, o)))
                    return UpdaterOutcome.Failed;
                AbortBeforeMove(env, p, o);
                Status(machine, p.Version, p.Sequence, UpdaterOutcome.Aborted, Interrupted, false);
                return UpdaterOutcome.Aborted;
            case SwapPhase.MovingNew:
                // The new version never ran, so the rollback is reported as Aborted and nothing is
                // marked failed.
                return RollBack(env, p, o, null) ? UpdaterOutcome.Aborted : UpdaterOutcome.Failed;
            case SwapPhase.Checking:
                return RollBack(env, p, o, Interrupted) ? UpdaterOutcome.RolledBack : UpdaterOutcome.Failed;
            case SwapPhase.RollingBack:
                return RollBack(env, p, o, null) ? UpdaterOutcome.RolledBack : UpdaterOutcome.Failed;
            case SwapPhase.Committing:
                // Commit had begun, so it is finished rather than undone.
                Commit(env, p, o);
                return UpdaterOutcome.Committed;
        }
        return UpdaterOutcome.Failed;
    }

    /// <summary>
    /// Every path must be one this code derives from the install, so recovery only renames and
    /// deletes around this install.
    /// </summary>
    private static bool ValidPending(PendingSwap p, string install, UpdateLocations machine) =>
        p.InstallDir is not null && p.PreviousDir is not null && p.StagedDir is not null
        && p.Tag is not null && p.Version is not null
        && SamePath(Full(p.InstallDir), install)
        && SamePath(Full(p.PreviousDir), install + ".previous")
        && TagPattern().IsMatch(p.Tag)
        && LatestManifest.IsValidVersion(p.Version)
        && (SamePath(Full(p.StagedDir), Full(machine.Ready(p.Version)))
            || SamePath(Full(p.StagedDir), NewDir(install, p.Tag)));

    [GeneratedRegex("^[0-9a-f]{8}$")]
    private static partial Regex TagPattern();

    // ---- Install and uninstall hygiene ---------------------------------------------------------

    /// <summary>Fresh installs must not inherit an old update's pending state.</summary>
    public static void ClearForInstall(SetupEnvironment env)
    {
        var machine = new UpdateLocations(env.MachineUpdatesDir);
        // Also catches a dangling link, for which Directory.Exists is false.
        if (Directory.Exists(machine.Root) || FolderOps.IsReparsePoint(machine.Root))
        {
            // Only touch an admin-only machine folder without reparse points anywhere inside.
            var untrustedBy = "";
            var trusted = !FolderOps.IsReparsePoint(machine.Root)
                          && MachineDir.IsTrusted(machine.Root, env.TrustedWriters, out untrustedBy);
            if (trusted)
            {
                try { FolderOps.RejectReparsePoints(machine.Root); }
                catch (Exception e) when (e is UpdateException or IOException or UnauthorizedAccessException)
                {
                    trusted = false;
                    untrustedBy = e.Message;
                }
            }
            if (!trusted)
                throw new SetupException(SetupExit.UnsafeInstallDir,
                    "설치 폴더 옆의 업데이트 폴더가 관리자 전용이 아니어서 설치하지 않았습니다: "
                    + machine.Root + " (" + untrustedBy + "). 관리자가 그 폴더를 지운 뒤 다시 설치하세요.");
            // The lock is held while clearing. Null means an update holds it.
            using var _ = MachineDir.Open(machine, env.TrustedWriters, env.MachineGrantees)
                          ?? throw new SetupException(SetupExit.AppRunning,
                              "MinoLor 업데이트가 진행 중입니다. 끝난 뒤 다시 시도하세요.");
            foreach (var f in new[] { machine.PendingFile, machine.RequestFile, machine.StatusFile })
                TryDelete(f);
            ClearMachineWork(machine);
            // failed.json stays.
        }
        Registrar.UnregisterRecovery(env);
    }

    /// <summary>
    /// Uninstall removes the previous version folder and the machine updates folder, and
    /// unregisters recovery.
    /// </summary>
    public static void CleanupForUninstall(SetupEnvironment env)
    {
        // Delete the previous folder only if it is a reparse point or looks like an install.
        if (Directory.Exists(env.PreviousDir)
            && (FolderOps.IsReparsePoint(env.PreviousDir) || Installer.LooksLikeInstallDir(env.PreviousDir)))
            FolderOps.TryDeleteTree(env.PreviousDir);
        var machine = env.MachineUpdatesDir;
        if (Directory.Exists(machine) || FolderOps.IsReparsePoint(machine))
        {
            // An untrusted or reparse-point folder is removed whole, without walking its contents;
            // a trusted one is emptied except for uninstall copies.
            if (FolderOps.IsReparsePoint(machine) || !MachineDir.IsTrusted(machine, env.TrustedWriters, out _))
            {
                FolderOps.TryDeleteTree(machine);
            }
            else
            {
                // Uninstall copies stay because stage 2 runs from one.
                foreach (var entry in Directory.EnumerateFileSystemEntries(machine))
                    if (!Path.GetFileName(entry).StartsWith(UninstallCopyPrefix, StringComparison.OrdinalIgnoreCase))
                        FolderOps.TryDeleteTree(entry);
                try { Directory.Delete(machine); } // fails while an uninstall copy remains
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        Registrar.UnregisterRecovery(env);
    }

    /// <summary>
    /// Removes one-shot work files and folders; keeps updater copies and uninstall copies.
    /// </summary>
    private static void ClearMachineWork(UpdateLocations machine)
    {
        if (!Directory.Exists(machine.Root)) return;
        TryDelete(machine.ReadyFile);
        TryDelete(machine.HealthFile);
        foreach (var dir in Directory.EnumerateDirectories(machine.Root))
        {
            var name = Path.GetFileName(dir);
            // Updater copies and uninstall copies are kept; every other folder is removed.
            if (UpdateLocations.IsUpdaterFolder(name)
                || name.StartsWith(UninstallCopyPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            FolderOps.TryDeleteTree(dir);
        }
    }

    // ---- Helpers ------------------------------------------------------------------------------

    /// <summary>
    /// Waits for the app process to exit. Uses the recorded pid first and then any process running
    /// from the install folder.
    /// </summary>
    private static bool WaitForApp(int pid, string install, TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        // Our own pid is never waited on.
        if (pid > 0 && pid != Environment.ProcessId)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                // The pid wait uses part of the same timeout as the scan below.
                if (!process.WaitForExit(Remaining(timeout, clock))) return false;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }
        while (true)
        {
            var running = Installer.FindRunning(install);
            // Only the count is used, so each process handle is released at once.
            foreach (var p in running) p.Dispose();
            if (running.Count == 0) return true;
            if (clock.Elapsed >= timeout) return false;
            Thread.Sleep(200);
        }
    }

    private static TimeSpan Remaining(TimeSpan timeout, Stopwatch sw) =>
        timeout > sw.Elapsed ? timeout - sw.Elapsed : TimeSpan.Zero;

    private static void KillRunning(string install)
    {
        foreach (var process in Installer.FindRunning(install))
        using (process)
        {
            // The whole process tree is killed, and each kill waits up to 10 seconds.
            try { process.Kill(entireProcessTree: true); process.WaitForExit(10_000); }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception
                or NotSupportedException) { }
        }
    }

    /// <summary>Starts the installed app with the given arguments.</summary>
    private static void StartApp(SetupEnvironment env, UpdaterOptions o, IEnumerable<string> args)
    {
        var install = InstallPath(env);
        o.StartApp(Path.Combine(install, "MinoLor.exe"), install, args.ToList())?.Dispose();
    }

    private static void LaunchApp(SetupEnvironment env, UpdateRequest req, UpdaterOptions o)
    {
        StartApp(env, o, ReopenArgs(req));
    }

    private static string InstallPath(SetupEnvironment env) => Full(env.InstallDir);

    /// <summary>
    /// Trailing separators are trimmed so "C:\App\" and "C:\App" compare equal.
    /// </summary>
    private static string Full(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static bool SamePath(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string NewDir(string install, string tag) => install + ".new-" + tag;
    private static string DiscardDir(string install, string tag) => install + ".discard-" + tag;
    private static string FailedDir(string install, string tag) => install + ".failed-" + tag;

    private static void CleanSiblings(PendingSwap p)
    {
        FolderOps.TryDeleteTree(NewDir(p.InstallDir, p.Tag));
        FolderOps.TryDeleteTree(DiscardDir(p.InstallDir, p.Tag));
        FolderOps.TryDeleteTree(FailedDir(p.InstallDir, p.Tag));
    }

    /// Deletion can race a closing file handle, so it is retried before giving up.
    private static bool DeleteWithRetry(string dir)
    {
        // Six attempts with 400 ms between them, about 2 seconds in all. The last attempt returns
        // whether the folder is gone.
        for (var attempt = 0; attempt <= 5; attempt++)
        {
            // A dangling link still counts as present.
            if (!Directory.Exists(dir) && !FolderOps.IsReparsePoint(dir)) return true;
            if (FolderOps.TryDeleteTree(dir) || attempt == 5) return !Directory.Exists(dir);
            Thread.Sleep(400);
        }
        return false;
    }

    /// <summary>
    /// Removes <c>updater-&lt;version&gt;</c> folders that are more than a few minutes old. A folder
    /// from an update that is still running is newer than that, so it is never pulled from under it.
    /// Deletion is best effort at any age: a process still running from such a folder keeps it.
    /// </summary>
    internal static void DeleteOldUpdaterCopies(UpdateLocations machine, string? own)
    {
        if (!Directory.Exists(machine.Root)) return;
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(machine.Root))
            {
                if (!UpdateLocations.IsUpdaterFolder(Path.GetFileName(dir))) continue;
                if (own is not null
                    && string.Equals(Path.GetFullPath(dir), Path.GetFullPath(own),
                        StringComparison.OrdinalIgnoreCase)) continue;
                // Folders younger than 10 minutes are kept.
                if (DateTime.UtcNow - Directory.GetCreationTimeUtc(dir) < TimeSpan.FromMinutes(10)) continue;
                FolderOps.TryDeleteTree(dir);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { }
    }

    /// Bounded retries so a swap never hangs behind a handle held open on the folder.
    private static bool Rename(string from, string to, UpdaterOptions o) =>
        FolderOps.TryRenameWithRetry(from, to, o.RenameAttempts, o.RenameDelay, CancellationToken.None);

    /// <summary>Journals a phase transition; returns false if it could not be written.</summary>
    private static bool Journal(SetupEnvironment env, UpdaterOptions o, PendingSwap p)
    {
        try
        {
            // The fault point runs before the write, so a fault there leaves the previous phase as
            // the journalled one.
            Fault(o, "journal-" + p.Phase);
            UpdateStateStore.WritePending(o.Machine, p, MachineDir.PrivateFile(env.MachineGrantees));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or UpdateException)
        {
            Log(o.Machine, $"journal {p.Phase}: {e.Message}");
            return false;
        }
    }

    /// <summary>Best effort: failing to record the outcome for the app must not change it.</summary>
    private static void Status(UpdateLocations machine, string version, long sequence,
        UpdaterOutcome outcome, string? reason, bool discard)
    {
        try
        {
            UpdateStateStore.WriteStatus(machine, new UpdaterStatus(version, sequence, outcome.ToString(),
                reason, discard, DateTimeOffset.UtcNow));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or UpdateException)
        {
            Log(machine, "status: " + e.Message);
        }
    }

    private static void Fault(UpdaterOptions o, string point) => o.Fault?.Invoke(point);

    /// <summary>Copies a folder tree, replacing any earlier copy at the destination.</summary>
    private static void CopyTree(string from, string to)
    {
        // If an old copy cannot be deleted, the copy below throws on an existing file and the
        // apply aborts.
        if (Directory.Exists(to)) FolderOps.TryDeleteTree(to);
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)));
    }

    private static long DirectorySize(string dir)
    {
        try { return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Two hex characters per byte, e.g. 4 bytes give 8.
    /// </summary>
    private static string RandomHex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    internal static void Log(UpdateLocations machine, string message)
    {
        try
        {
            var log = Path.Combine(machine.Root, "updater.log");
            // The log is kept near 1 MiB by starting over once it grows past that.
            if (File.Exists(log) && new FileInfo(log).Length > 1024 * 1024) File.Delete(log);
            File.AppendAllText(log, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

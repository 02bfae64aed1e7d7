namespace MinoLor.Update;

/// <summary>
/// If a ready entry points to a missing/unusable version, no matter how it got removed (Settings / console uninstall,
/// wiped components, moved updater folder) we clean it up too; otherwise the app says "restart and you're done" at
/// every start and the restarting loops. Solvable without user interaction - unlike HashFail/UpdaterError reasons.
/// <para>
/// While the management area has a pending apply or a running updater, nothing is touched: moving the ready
/// out from under it would leave the install base without ready+wait. Network choice doesn't enter at any place.
/// </para>
/// </summary>
public static class UpdateReconciler
{
    /// <summary>
    /// Removes a ready entry that points to missing/unusable in the user area; when the management area
    /// (<paramref name="machine"/>) has a pending apply or its lock is held, nothing is done. Clean/idle => false =>
    /// the ready entry stays for the next launch. Logs through <paramref name="log"/> - same line as at startup.
    /// Doesn't throw.
    /// </summary>
    public static bool Reconcile(UpdateLocations user, UpdateLocations? machine, UpdateSettings running,
                                 Action<string>? log = null)
    {
        try
        {
            // This check comes first, so nothing in the user area is touched while the management
            // area is mid-apply or locked.
            if (machine != null && (File.Exists(machine.PendingFile) || UpdateLock.IsHeld(machine)))
                return false;
            if (!Directory.Exists(user.Root))
                return false;
            if (FolderOps.IsReparsePoint(user.Root))
                return false; // the scope is already closed (leftover reparse) - startup is the right place
            var acted = false;
            var ready = UpdateStateStore.ReadReady(user);
            if (ready != null)
            {
                var machineStatus = machine == null ? null : UpdateStateStore.ReadStatus(machine);
                // A refusal applies only to this exact ready entry: same version (ignoring case),
                // same sequence, and a status written no earlier than the preparation. An older
                // status from a previous prepare of the same version does not discard it.
                var discardedByMachine = machineStatus != null
                    && machineStatus.DiscardReady
                    && string.Equals(machineStatus.Version, ready.Version, StringComparison.OrdinalIgnoreCase)
                    && machineStatus.Sequence == ready.Sequence
                    && machineStatus.TimeUtc >= ready.PreparedUtc;
                // The first matching reason wins and is the one logged. For example, an entry
                // whose sequence is no higher than the running build's is "installed" even if its
                // archive is also gone.
                var stale = ready.Sequence <= running.Sequence ? "installed"
                          : UpdateStateStore.ReadFailed(user, machine).Contains(ready.Version) ? "failed"
                          : discardedByMachine ? "refused"
                          : !ValidName(ready) || !File.Exists(user.Download(LatestManifest.ArchiveName(ready.Version, ready.Rid))) ? "archive-missing"
                          : null;
                if (stale != null)
                {
                    Discard(user, ready);
                    log?.Invoke("prepared " + ready.Version + " discarded: " + stale);
                    acted = true;
                }
            }
            // The request, health file and updater folder are cleared on every pass that gets this
            // far, including when the ready entry is kept.
            TryDelete(user.RequestFile);
            TryDelete(user.HealthFile);
            FolderOps.TryDeleteTree(user.UpdaterDir);
            return acted;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateException or ArgumentException)
        {
            log?.Invoke("reconcile failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Discards a ready release - ready.json + the cached archive. The version folder is swept only if it's
    /// really inside the own update area.
    /// </summary>
    public static void Discard(UpdateLocations user, ReadyRelease ready)
    {
        TryDelete(user.ReadyFile);
        // The trailing separator stops a sibling such as "...\root2" from matching "...\root".
        var rootPrefix = Path.TrimEndingDirectorySeparator(user.Root) + Path.DirectorySeparatorChar;
        if (Path.GetFullPath(ready.Folder).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            FolderOps.TryDeleteTree(ready.Folder);
        // The archive path is built only from a version and RID that pass ValidName; otherwise the
        // archive is left in place.
        if (ValidName(ready))
            TryDelete(user.Download(LatestManifest.ArchiveName(ready.Version, ready.Rid)));
    }

    private static bool ValidName(ReadyRelease r)
        => r.Version != null && r.Rid != null
        && LatestManifest.IsValidVersion(r.Version)
        && LatestManifest.RidPattern().IsMatch(r.Rid);

    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

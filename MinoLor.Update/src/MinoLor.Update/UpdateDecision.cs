namespace MinoLor.Update;

/// <summary>
/// Agent decision. Pure: the clock and decision input come from outside, file reading and hashing aren't included -
/// every clause has its place.
/// </summary>
public static class UpdateDecision
{
    /// <summary>Take no more than this many failures on the same version because we failed verification.</summary>
    public const int MaxHashFailures = 3;

    /// <summary>Free disk on top of the upgrade - for logs and one extra unpack.</summary>
    public const long DiskReserve = 128L * 1024 * 1024;

    /// <summary>All the checks in a row; the first match prevails. <paramref name="entry"/> is the archive selected for the platform (null =&gt; no architecture).</summary>
    public static UpdateVerdict Evaluate(
        UpdateSettings current, LatestManifest latest, string rid, CheckState check,
        FailedVersions failed, ReadyRelease? ready, long? freeBytes, out ArchiveEntry? entry)
    {
        // Set before any clause so the out value is always assigned. Every later clause may rely
        // on a non-null entry.
        entry = latest.For(rid);
        if (entry == null)
            return UpdateVerdict.NoArchitecture;
        // The sequence decides what is newer, not the version text. An equal sequence counts as
        // not newer.
        if (latest.Sequence <= current.Sequence)
            return UpdateVerdict.NotNewer;
        // This catches a re-published version name with a higher sequence.
        if (string.Equals(latest.Version, current.Version, StringComparison.OrdinalIgnoreCase))
            return UpdateVerdict.SameVersion;
        if (failed.Contains(latest.Version))
            return UpdateVerdict.FailedBefore;
        // A ready release counts only while version, sequence and archive hash all match and its
        // folder still exists. A deleted folder falls through to a fresh download.
        if (ready != null && string.Equals(ready.Version, latest.Version, StringComparison.OrdinalIgnoreCase)
            && ready.Sequence == latest.Sequence && ready.ArchiveSha256 == entry.Sha256
            && Directory.Exists(ready.Folder))
            return UpdateVerdict.AlreadyReady;
        // The failure count is tied to version and sequence, so a re-published sequence starts
        // counting again.
        if (check.HashFailVersion == latest.Version && check.HashFailSequence == latest.Sequence
            && check.HashFailCount >= MaxHashFailures)
            return UpdateVerdict.HashFailuresExceeded;
        // Example: a 40 MB archive, 110 MB unpacked and the 128 MB reserve need 278 MB free.
        if (freeBytes is { } free && free < entry.Size + entry.UnpackedSize + DiskReserve)
            return UpdateVerdict.NotEnoughDisk;
        return UpdateVerdict.Download;
    }

    /// <summary>How much space is free on the given path's volume; null if it cannot be read (the disk clause is skipped).</summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Unknown free space means the disk clause is skipped, not failed.
            return null;
        }
    }
}

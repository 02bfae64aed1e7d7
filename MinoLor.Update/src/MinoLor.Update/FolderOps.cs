namespace MinoLor.Update;

/// <summary>Folder operations of the update area that never follow a link (junction or symbolic link).</summary>
public static class FolderOps
{
    /// <summary>True when <paramref name="path"/> exists and is itself a reparse point.</summary>
    public static bool IsReparsePoint(string path)
    {
        // A missing or unreadable path counts as not a link.
        try { return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>Throws <see cref="UpdateError.ReparsePoint"/> when the folder or anything inside it is a link.</summary>
    public static void RejectReparsePoints(string folder)
    {
        if (IsReparsePoint(folder)) throw new UpdateException(UpdateError.ReparsePoint, folder);
        // AttributesToSkip = 0 also visits hidden and system entries, which the default options
        // skip.
        foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", new EnumerationOptions { AttributesToSkip = 0 }))
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new UpdateException(UpdateError.ReparsePoint, entry.FullName);
            // Recursion happens only after the entry is known not to be a link, so no junction is
            // ever entered.
            if (entry is DirectoryInfo) RejectReparsePoints(entry.FullName);
        }
    }

    /// <summary>Deletes a file or folder tree; a link is removed as itself, never followed.
    /// False when something stays.</summary>
    public static bool TryDeleteTree(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            // Only a real folder is emptied first; a directory link is removed as itself and its
            // target stays untouched.
            if (attributes.HasFlag(FileAttributes.Directory) && !attributes.HasFlag(FileAttributes.ReparsePoint))
                foreach (var entry in Directory.EnumerateFileSystemEntries(path, "*", new EnumerationOptions { AttributesToSkip = 0 }))
                    TryDeleteTree(entry);
            // A read-only flag would make the delete fail, so it is cleared first.
            if (attributes.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            if (attributes.HasFlag(FileAttributes.Directory)) Directory.Delete(path);
            else File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // what stays is reported below
        // IsReparsePoint reads the entry's own attributes, so a link left behind still counts as
        // something that stays.
        return !File.Exists(path) && !Directory.Exists(path) && !IsReparsePoint(path);
    }

    /// <summary>Renames a folder, retrying while a handle holds it; false when it never moved.</summary>
    public static bool TryRenameWithRetry(string from, string to, int attempts, TimeSpan delay, CancellationToken cancel)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Move(from, to);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // WaitOne returns true when the token fires, so cancellation ends the wait at
                // once; with attempts of 1 or less only one try is made.
                if (attempt >= attempts || cancel.WaitHandle.WaitOne(delay)) return false;
            }
        }
    }

    /// <summary>Whether both paths lie on the same volume, so a folder rename between them works.</summary>
    public static bool SameVolume(string a, string b) =>
        string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
}

namespace MinoLor.Setup;

/// <summary>Deletes inside an install folder without ever going through a link (junction or symbolic link).</summary>
internal static class SafeDelete
{
    internal enum Outcome
    {
        Deleted,
        Missing,
        Failed,
    }

    /// <summary>Deletes <paramref name="relative"/> under <paramref name="root"/>; a path through a link, or outside
    /// the root, is left alone as missing. A link at the path itself is removed as itself.</summary>
    public static Outcome FileUnder(string root, string relative)
    {
        // Trimming makes the prefix check exactly root plus one separator. Root "C:\App\" becomes
        // "C:\App", which matches "C:\App\x" but not "C:\AppData\x".
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // A relative path that climbs out with "..", or that resolves to the root itself, is
        // reported as Missing and nothing is touched.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return Outcome.Missing;
        // Checks every folder from the file's parent up to and including the root. The target
        // itself is not checked, so a link there is deleted as the link.
        for (var dir = Path.GetDirectoryName(full); dir is not null && dir.Length >= root.Length; dir = Path.GetDirectoryName(dir))
            if (MinoLor.Update.FolderOps.IsReparsePoint(dir)) return Outcome.Missing;
        try
        {
            var info = new FileInfo(full);
            if (!info.Exists) return Outcome.Missing;
            // Read-only is cleared first because deleting a read-only file fails.
            if (info.IsReadOnly) info.IsReadOnly = false;
            info.Delete();
            return Outcome.Deleted;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Outcome.Failed;
        }
    }

    /// <summary>Removes empty folders bottom-up, never descending into a link; the root too when asked and empty.</summary>
    public static void EmptyFolders(string root, bool includeRoot)
    {
        // If the root is itself a link, nothing under it is touched.
        if (!Directory.Exists(root) || MinoLor.Update.FolderOps.IsReparsePoint(root)) return;
        foreach (var dir in Directory.EnumerateDirectories(root))
            if (!MinoLor.Update.FolderOps.IsReparsePoint(dir))
                EmptyFolders(dir, includeRoot: true);
        // Folders that still hold anything are kept. Delete failures are ignored, so a locked
        // folder simply stays.
        if (!includeRoot || Directory.EnumerateFileSystemEntries(root).Any()) return;
        try { Directory.Delete(root); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

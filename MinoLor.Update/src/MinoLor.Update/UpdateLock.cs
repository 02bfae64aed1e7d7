namespace MinoLor.Update;

/// <summary>The update area's lock: <see cref="UpdateLocations.LockFile"/> held open without sharing.
/// Disposing releases it.</summary>
public sealed class UpdateLock : IDisposable
{
    private readonly FileStream _file;

    private UpdateLock(FileStream file) => _file = file;

    /// <summary>The held lock, or null while another process or handle holds it.</summary>
    public static UpdateLock? TryAcquire(UpdateLocations loc)
    {
        loc.EnsureRoot();
        // FileShare.None makes the open itself the lock: any second open, even from this same
        // process, throws IOException and yields null. Other exceptions, such as
        // UnauthorizedAccessException, are not caught.
        try { return new UpdateLock(new FileStream(loc.LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
        catch (IOException) { return null; }
    }

    /// <summary>Whether someone holds the lock now; a missing area or lock file is not held.</summary>
    public static bool IsHeld(UpdateLocations loc)
    {
        try
        {
            // The probe is disposed at once, so it never keeps the lock. Opening without sharing
            // fails whenever any other handle is open, so a plain reader also counts as held.
            using var probe = new FileStream(loc.LockFile, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
    }

    public void Dispose() => _file.Dispose();
}

using System.Security.AccessControl;

namespace MinoLor.Update;

/// <summary>Replaces a file whole: a reader sees the old or the new content, never half of it.</summary>
public static class AtomicFile
{
    public static void WriteAllBytes(string path, byte[] bytes, FileSecurity? security = null)
    {
        // A random eight-hex suffix keeps concurrent writers apart, and CreateNew fails rather
        // than reuse a leftover temp file.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            using (var file = security is null
                       ? new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)
                       : new FileInfo(temp).Create(FileMode.CreateNew, FileSystemRights.Write | FileSystemRights.Read,
                           FileShare.None, 4096, FileOptions.None, security))
            {
                file.Write(bytes);
                // The bytes are forced to disk before the rename, so a crash cannot leave the
                // final name pointing at unwritten content.
                file.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp name is gone, so this only removes leftovers of a
            // failed write, and it never masks that failure.
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}

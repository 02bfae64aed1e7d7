using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;

namespace MinoLor.Update;

/// <summary>Safe staging extraction: at most one verified archive per UI step, bounded zip-bomb guard, path-traversal and duplicate-entry rejection, then full release.json file verification. Archive, extraction and hashing are bounded Stream work—never whole-file ReadAllBytes or an unbounded MemoryStream (ZIP32 CD bounded to MaxEntries in-process).</summary>
public static class UpdateStager
{
    /// <summary>
    /// With MaxRatio 200, a 1 MiB member needs at least 5,243 compressed bytes. Members under
    /// RatioCheckMinBytes (64 KiB) are never ratio-checked.
    /// </summary>
    public const int MaxEntries = 20_000;
    public const int MaxRatio = 200;
    public const long RatioCheckMinBytes = 64 * 1024;

    /// <param name="keepArchive">true leaves a verified archive in place: a failed Connect/Replace must not delete the update it has not yet run, and a later retry must see a stage slot instead of re-downloading the same 2.6 GB.</param>
    public static ReadyRelease Stage(string archivePath, LatestManifest latest, ArchiveEntry entry,
        UpdateLocations loc, CancellationToken cancel = default, bool keepArchive = false)
        => Stage(archivePath, latest, entry, loc, cancel, bindIdentity: true, keepArchive);

    /// <param name="bindIdentity">true (the only public caller): require committedVersion == release.Version, so a component cannot declare an older version than /latest.json. The code-level rollback writer passes false: it publishes the caller's OLDER verified release and does not run any of the old binaries.</param>
    internal static ReadyRelease Stage(string archivePath, LatestManifest latest, ArchiveEntry entry,
        UpdateLocations loc, CancellationToken cancel, bool bindIdentity, bool keepArchive = false,
        bool lockHeld = false)
    {
        // Coordinator-binding guard: the size/hash below must be the entry THIS /latest.json binds, so a caller constructing its own
        // archive URL from another manifest's entry fails closed before any side effect.
        if (latest.For(entry.Rid) != entry)
            throw new UpdateException(UpdateError.ReleaseMismatch, "entry not from manifest");

        // The component lock serializes staging unless the caller already holds it.
        var guard = lockHeld ? null : UpdateLock.TryAcquire(loc) ?? throw new UpdateException(UpdateError.Busy, loc.LockFile);

        using (guard)
        {
        using var archive = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, FileOptions.SequentialScan);
        // Size is compared before hashing, so a file of the wrong length is never read in full.
        if (archive.Length != entry.Size)
            throw new UpdateException(UpdateError.SizeMismatch, $"{archive.Length} ≠ {entry.Size}");
        if (Convert.ToHexStringLower(SHA256.HashData(archive)) != entry.Sha256)
            throw new UpdateException(UpdateError.HashMismatch, entry.Archive);
        // Hashing leaves the stream at its end, and CountEntries seeks by absolute position.
        archive.Position = 0;

        // WHOLE-ARCHIVE central-directory entry-count cap, bounded in-process before ZipArchive allocation.
        var count = CountEntries(archive);
        if (count > MaxEntries)
            throw new UpdateException(UpdateError.ZipTooManyEntries, count.ToString());
        // CountEntries leaves the position in the tail, and ZipArchive must start from a known
        // position.
        archive.Position = 0;

        // A random 8-character suffix keeps separate attempts at the same version apart. Extract
        // still refuses a folder that already exists.
        var staging = loc.Staging(latest.Version, Guid.NewGuid().ToString("N")[..8]);

        try
        {
            ZipArchive zip;
            try { zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true); }
            catch (InvalidDataException ex) { throw new UpdateException(UpdateError.ZipInvalid, ex.Message, ex); }

            using (zip)
            {
                var (files, release, releaseBytes) = Inspect(zip, latest, entry);
                // Cancellation is honoured after inspection and before anything is written to
                // disk.
                cancel.ThrowIfCancellationRequested();

                Extract(files, release, releaseBytes, staging, cancel);
                FolderOps.RejectReparsePoints(staging); // after extract, before adopt (TOCTOU)
                ReleaseVerifier.VerifyHostConfig(staging, release);
                // Only the normal update path (the sole public caller) additionally requires the committed version to be release.Version.
                if (bindIdentity) ReleaseVerifier.VerifyBuildIdentity(staging, release);

                return Commit(loc, latest, entry, staging, releaseBytes, archive, archivePath, keepArchive);
            }
        }
        // Staging cleanup guard that rethrows (never swallows); catching everything is required so no
        // failure mode leaves a staging tree behind.
        catch
        {
            FolderOps.TryDeleteTree(staging);
            throw;
        }
        }
    }

    /// <summary>Bounded entry inspection. ZipArchive already parsed the central directory of this one archive; at most one verified archive is in use per UI step, so retaining its record table is bounded.</summary>
    private static (Dictionary<string, ZipArchiveEntry> Files, ReleaseManifest Release, byte[] ReleaseBytes) Inspect(
        ZipArchive zip, LatestManifest latest, ArchiveEntry entry)
    {
        IReadOnlyCollection<ZipArchiveEntry> entries;
        try { entries = zip.Entries; } // parses the central directory
        catch (InvalidDataException ex) { throw new UpdateException(UpdateError.ZipInvalid, ex.Message, ex); }

        // This repeats the cap on ZipArchive's own parse, in case it sees a different count than
        // the raw EOCD field.
        if (entries.Count > MaxEntries)
            throw new UpdateException(UpdateError.ZipTooManyEntries, entries.Count.ToString());

        // files is keyed by exact name, which release.json must match. seenPaths and keys use the
        // normalized key, and keys holds files only, for the file/folder clash test.
        var files = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        var dirs = new List<string>();
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        long declared = 0;

        foreach (var zipEntry in entries)
        {
            var raw = zipEntry.FullName;
            var isDir = raw.EndsWith('/');
            var relative = isDir ? raw[..^1] : raw;

            if (!ReleasePath.IsValid(relative))
                throw new UpdateException(UpdateError.ZipInvalidPath, Printable(raw)); // traversal/UNC/drive/ADS/NTFS
            if (!seenPaths.Add(ReleasePath.Key(relative)))
                throw new UpdateException(UpdateError.ZipDuplicatePath, relative);     // duplicate, ordinal + NFC

            // Reparse points, encrypted entries and any Unix type other than a plain directory or regular file are
            // rejected; a zero mode says nothing about the type and passes.
            var mode = (zipEntry.ExternalAttributes >> 16) & 0xF000;
            var dos = zipEntry.ExternalAttributes & 0xFFFF;
            var special = (dos & 0x400) != 0 || zipEntry.IsEncrypted
                || (isDir ? mode is not (0 or 0x4000) : mode is not (0 or 0x8000) || (dos & 0x10) != 0);

            if (special) throw new UpdateException(UpdateError.ZipSpecialEntry, relative);
            if (isDir)
            {
                // A directory entry with content is treated as a special entry.
                if (zipEntry.Length != 0) throw new UpdateException(UpdateError.ZipSpecialEntry, relative);
                dirs.Add(relative);
                continue;
            }

            if (zipEntry.Length < 0 || zipEntry.CompressedLength < 0)
                throw new UpdateException(UpdateError.ZipInvalid, relative);

            // Zip-bomb guard: a ratio alone never rejects a tiny compressible member. Empty is free; any non-empty
            // member needs a concrete expansion source, and only members bigger than the floor are capped.
            // The declared uncompressed size is also bounded BEFORE extraction/hashing.
            if (zipEntry.Length > 0 && (zipEntry.CompressedLength == 0 ||
                  (zipEntry.Length >= RatioCheckMinBytes && zipEntry.Length > zipEntry.CompressedLength * MaxRatio)))
                throw new UpdateException(UpdateError.ZipRatio, $"{relative} {zipEntry.Length}/{zipEntry.CompressedLength}");

            // This is a running total that includes release.json. It fails at the first member
            // that pushes the sum past the archive's declared unpacked size.
            declared += zipEntry.Length;
            if (declared > entry.UnpackedSize)
                throw new UpdateException(UpdateError.ZipUnpackedTooLarge, $"> {entry.UnpackedSize}");

            files.Add(relative, zipEntry);
            keys.Add(ReleasePath.Key(relative));
        }

        // A path may not be both a file and a folder, regardless of order or casing.
        foreach (var path in files.Keys.Concat(dirs))
            for (var slash = path.IndexOf('/'); slash >= 0; slash = path.IndexOf('/', slash + 1))
                if (keys.Contains(ReleasePath.Key(path[..slash])))
                    throw new UpdateException(UpdateError.ZipDuplicatePath, $"file/folder {path[..slash]}");

        // release.json is taken out so it is not checked against its own file list; it is written
        // separately after every other file.
        if (!files.Remove("release.json", out var releaseEntry))
            throw new UpdateException(UpdateError.ReleaseMissing);

        if (releaseEntry.Length > ReleaseManifest.MaxBytes) // the files list is bounded
            throw new UpdateException(UpdateError.ManifestTooLarge, "release.json");

        // The limit is the header's declared length, so a member that inflates beyond its header
        // is rejected while reading.
        var embedded = ReadEntry(releaseEntry, releaseEntry.Length, out _);
        var release = ReleaseManifest.Parse(embedded);

        if (release.Version != latest.Version || release.Sequence != latest.Sequence || release.Rid != entry.Rid)
            throw new UpdateException(UpdateError.ReleaseMismatch, $"{release.Version}/{release.Sequence}/{release.Rid}");

        // ToDictionary throws ArgumentException if release.json lists the same path twice.
        var byPath = release.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);

        // Zip files and listed files must match in both directions by exact name, and each size
        // must agree before any byte is extracted.
        foreach (var path in files.Keys)
            if (!byPath.ContainsKey(path)) throw new UpdateException(UpdateError.ReleaseExtraFile, path);
        foreach (var f in release.Files)
        {
            if (!files.TryGetValue(f.Path, out var zipEntry)) throw new UpdateException(UpdateError.ReleaseMissingFile, f.Path);
            if (zipEntry.Length != f.Size) throw new UpdateException(UpdateError.ReleaseFileMismatch, $"{f.Path} size");
        }

        // A folder entry must be the parent of a listed file; no empty/ghost folders in the tree.
        var parents = new HashSet<string>(release.Files.SelectMany(f => Parents(f.Path)), StringComparer.Ordinal);
        // For example, with only "a/b/c.txt" listed, directory entries "a/" and "a/b/" pass, but
        // "x/" is rejected.
        foreach (var dir in dirs)
            if (!parents.Contains(dir))
                throw new UpdateException(UpdateError.ReleaseExtraFile, dir + "/");

        return (files, release, embedded);
    }

    /// <summary>
    /// For example, "a/b/c.txt" yields "a", then "a/b".
    /// </summary>
    private static IEnumerable<string> Parents(string path)
    {
        for (var slash = path.IndexOf('/'); slash >= 0; slash = path.IndexOf('/', slash + 1))
            yield return path[..slash];
    }

    private static void Extract(Dictionary<string, ZipArchiveEntry> files, ReleaseManifest release, byte[] releaseBytes,
        string staging, CancellationToken cancel)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(staging)!);
        // Extraction must start from an empty, freshly created tree, since every file below is
        // opened with CreateNew.
        if (Directory.Exists(staging) || File.Exists(staging))
            throw new UpdateException(UpdateError.Io, "staging exists");
        Directory.CreateDirectory(staging);

        var buffer = new byte[81920];

        foreach (var f in release.Files)
        {
            cancel.ThrowIfCancellationRequested();
            var path = ReleaseVerifier.FullPath(staging, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long written = 0;

            try
            {
                using var input = files[f.Path].Open();
                // CreateNew throws if the file exists, so no member can overwrite another one's
                // output.
                using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);

                for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    written += read;
                    // Writing stops as soon as the stream exceeds the listed size, so a header
                    // that understates a member's length cannot fill the disk.
                    if (written > f.Size) // > listed size
                        throw new UpdateException(UpdateError.ReleaseFileMismatch, f.Path + " longer than listed");
                    hasher.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }
            }
            // A corrupt member body can fail mid-inflate AFTER the central-directory inspection; label it by member, not release path.
            catch (InvalidDataException ex) { throw new UpdateException(UpdateError.ZipInvalid, f.Path + ": " + ex.Message, ex); }

            // A stream shorter than listed only shows up here, after the loop ends.
            if (written != f.Size) throw new UpdateException(UpdateError.ReleaseFileMismatch, f.Path + " size");
            if (Convert.ToHexStringLower(hasher.GetHashAndReset()) != f.Sha256)
                throw new UpdateException(UpdateError.ReleaseFileMismatch, f.Path + " sha256");
        }

        // release.json is written last.
        using (var meta = new FileStream(Path.Combine(staging, "release.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            meta.Write(releaseBytes);
    }

    /// <summary>Moves the fully verified staging tree into the ready folder, records ready.json, retires the previous
    /// release folder and, unless it is kept, deletes the archive.</summary>
    private static ReadyRelease Commit(UpdateLocations loc, LatestManifest latest, ArchiveEntry entry,
        string staging, byte[] releaseBytes, FileStream archive, string archivePath, bool keepArchive)
    {
        var folder = loc.Ready(latest.Version);
        // The previous entry is read before WriteReady replaces it; it is needed to retire the old
        // folder.
        var previous = UpdateStateStore.ReadReady(loc);

        // Directory.Move fails if the target exists, so a leftover folder for this version must go
        // first. If it cannot be deleted, nothing is moved.
        if (Directory.Exists(folder) && !FolderOps.TryDeleteTree(folder))
            throw new UpdateException(UpdateError.Io, "cannot replace " + folder);
        Directory.Move(staging, folder);

        var ready = new ReadyRelease(latest.Version, latest.Sequence, entry.Rid, folder, entry.Sha256,
            Convert.ToHexStringLower(SHA256.HashData(releaseBytes)), DateTimeOffset.UtcNow);
        // ready.json is written only after the tree is in its final place, so this path never
        // records a folder that is not there.
        UpdateStateStore.WriteReady(loc, ready);
        // Retire a DIFFERENT version only: code-level rollback republishes the SAME version (staging == folder), whose tree the
        // delete would destroy while ready.json still points at it.
        if (previous != null && !string.Equals(Path.GetFullPath(previous.Folder), folder, StringComparison.OrdinalIgnoreCase) &&
            IsInside(loc.Root, previous.Folder))
            FolderOps.TryDeleteTree(previous.Folder);

        // The archive was opened without FileShare.Delete, so the handle must be closed before
        // File.Delete can succeed.
        archive.Dispose();
        // A retained archive is reused by Connect; otherwise it is removed to save disk (only after every verification passed).
        if (!keepArchive)
            try { File.Delete(archivePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return ready;
    }

    private static bool IsInside(string root, string path)
        => Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    private static byte[] ReadEntry(ZipArchiveEntry e, long limit, out long length)
    {
        try
        {
            using var input = e.Open();
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;)
            {
                if (output.Length + read > limit)
                    throw new UpdateException(UpdateError.ReleaseFileMismatch, e.FullName + " longer than declared");
                output.Write(buffer, 0, read);
            }
            length = output.Length;
            return output.ToArray();
        }
        catch (InvalidDataException ex) { throw new UpdateException(UpdateError.ZipInvalid, ex.Message, ex); }
    }

    /// <summary>
    /// Control characters are replaced so a raw entry name cannot break log or message lines.
    /// </summary>
    private static string Printable(string s) => new(s.Select(c => char.IsControl(c) ? '?' : c).ToArray());

    /// <summary>Independent bounded count of central-directory records from the archive bytes. Never walks CachePath or uses Directory.CountFiles.</summary>
    internal static long CountEntries(Stream s)
    {
        var length = s.Length;
        // 22 bytes is the smallest end-of-central-directory record, which has no comment.
        if (length < 22) throw new UpdateException(UpdateError.ZipInvalid, "too short");
        // That is 65,577 bytes at most (22 + 65,535 + 20), or the whole file if it is shorter.
        var tail = (int)Math.Min(length, 22 + 0xFFFF + 20); // EOCD + longest comment + ZIP64 locator
        var buffer = new byte[tail];
        s.Position = length - tail;
        s.ReadExactly(buffer);
        // The scan runs backwards and accepts a signature only if its comment length ends exactly
        // at the file end. Signature-like bytes inside a comment are skipped unless they line up.
        for (var i = tail - 22; i >= 0; i--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(i)) != 0x06054b50 ||
                i + 22 + BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(i + 20)) != tail) continue;
            // Offset 10 holds the total number of records in the central directory.
            var count = (long)BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(i + 10));
            if (count != 0xFFFF) return count;                 // ZIP64 entry count = 0xFFFF sentinel
            // The ZIP64 locator sits 20 bytes before the EOCD, and its offset 8 holds the position
            // of the ZIP64 record.
            if (i < 20 || BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(i - 20)) != 0x07064b50)
                throw new UpdateException(UpdateError.ZipInvalid, "zip64 locator");
            var z64 = BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(i - 20 + 8));
            // The full 56-byte ZIP64 record must fit inside the file before it is read.
            if (z64 > (ulong)(length - 56)) throw new UpdateException(UpdateError.ZipInvalid, "zip64 record");
            var record = new byte[56];
            s.Position = (long)z64;
            s.ReadExactly(record);
            if (BinaryPrimitives.ReadUInt32LittleEndian(record) != 0x06064b50)
                throw new UpdateException(UpdateError.ZipInvalid, "zip64 record");
            var total = BinaryPrimitives.ReadUInt64LittleEndian(record.AsSpan(32));
            return total > long.MaxValue ? long.MaxValue : (long)total; // caller compares > MaxEntries
        }
        throw new UpdateException(UpdateError.ZipInvalid, "no end of central directory");
    }
}

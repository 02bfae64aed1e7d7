/*
 * Turns a release manifest's UTF-8 JSON bytes into an immutable record and rejects any input that
 * breaks strict limits. Parse lets StrictJson handle syntax, duplicate keys and field types. It
 * then checks the schema, product, version and rid, and validates each file entry in turn. Once
 * every entry is read, it rejects a path that is also the folder of another path, and any missing
 * required file. Each failure is an UpdateException carrying a specific UpdateError.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoLor.Update;

/// <summary>An installed file listed in <c>release.json</c>.</summary>
public sealed record ReleaseFile(string Path, long Size, string Sha256);

/// <summary>The <c>release.json</c> contract: inside every zip, built deterministically by CI.</summary>
public sealed record ReleaseManifest
{
    public const string FileName = "release.json";
    public const string InstallManifestName = "install-manifest.txt";
    /// <summary>
    /// The 16 MiB cap applies to the raw bytes and is enforced in StrictJson.Parse before any
    /// decoding.
    /// </summary>
    public const int MaxBytes = 16 * 1024 * 1024;
    public const int MaxFiles = 20_000;

    /// <summary>Files without which the install will not start.</summary>
    public static readonly IReadOnlyList<string> RequiredFiles =
    [
        "MinoLor.exe",
        "MinoLor.dll",
        "MinoLor.Setup.exe",
    ];

    public required string Version { get; init; }
    public required long Sequence { get; init; }
    public required string Rid { get; init; }
    public required IReadOnlyList<ReleaseFile> Files { get; init; }

    /// <summary>
    /// Recomputed from Files on every access.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Size);

    public static ReleaseManifest Parse(ReadOnlyMemory<byte> utf8)
    {
        // The document is disposed when Parse returns, so only the strings and numbers read from
        // it are kept.
        using var document = StrictJson.Parse(utf8, MaxBytes);
        var root = document.RootElement;
        // The allowed range accepts any non-negative value, so a schema such as 2 gets the
        // specific unsupported-schema error instead of a generic invalid-field error.
        if (StrictJson.Integer(root, "schemaVersion", 0, long.MaxValue) != 1)
            throw new UpdateException(UpdateError.ManifestUnsupportedSchema);
        if (StrictJson.String(root, "product", 64) != "MinoLor")
            throw new UpdateException(UpdateError.ManifestProductMismatch);
        var version = StrictJson.String(root, "version", 64);
        if (!LatestManifest.IsValidVersion(version)) throw StrictJson.Invalid("version", "pattern");
        // The sequence must be at least 1; 0 or a negative value fails as out of range.
        var sequence = StrictJson.Integer(root, "sequence", 1, long.MaxValue);
        var rid = StrictJson.String(root, "rid", 32);
        if (!LatestManifest.RidPattern().IsMatch(rid)) throw StrictJson.Invalid("rid", "pattern");

        var files = StrictJson.Required(root, "files");
        if (files.ValueKind != System.Text.Json.JsonValueKind.Array) throw StrictJson.Invalid("files", "not an array");
        var count = files.GetArrayLength();
        if (count is < 1 or > MaxFiles) throw StrictJson.Invalid("files", $"count {count}");
        var list = new List<ReleaseFile>(count);
        // Holds ReleasePath.Key values (upper-cased), so "a.dll" and "A.DLL" count as duplicates;
        // the folder check after the loop reuses this set.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in files.EnumerateArray())
        {
            if (f.ValueKind != System.Text.Json.JsonValueKind.Object) throw StrictJson.Invalid("files", "item is not an object");
            var path = StrictJson.String(f, "path", ReleasePath.MaxLength);
            if (!ReleasePath.IsValid(path)) throw new UpdateException(UpdateError.ZipInvalidPath, path); // portable syntax
            if (!seen.Add(ReleasePath.Key(path))) throw new UpdateException(UpdateError.ZipDuplicatePath, path);
            // The whole path is compared, so only top-level release.json or install-manifest.txt
            // is refused, in any case.
            if (path.Equals(FileName, StringComparison.OrdinalIgnoreCase) ||
                path.Equals(InstallManifestName, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(UpdateError.ReleaseForbiddenFile, path);
            // Zero-byte files are allowed; the upper bound is per file, not for the total.
            var size = StrictJson.Integer(f, "size", 0, LatestManifest.MaxUnpackedSize);
            list.Add(new ReleaseFile(path, size, StrictJson.Sha256(f, "sha256")));
        }

        // A file's path cannot also be the folder of another file.
        foreach (var f in list)
            for (var cut = f.Path.IndexOf('/'); cut >= 0; cut = f.Path.IndexOf('/', cut + 1))
                if (seen.Contains(ReleasePath.Key(f.Path[..cut])))
                    throw new UpdateException(UpdateError.ZipDuplicatePath, $"file/folder {f.Path[..cut]}");

        // The match is an exact ordinal comparison, so a listed "minolor.exe" or "bin/MinoLor.exe"
        // does not satisfy "MinoLor.exe".
        foreach (var required in RequiredFiles)
            if (!list.Any(f => f.Path == required)) throw new UpdateException(UpdateError.ReleaseMissingFile, required);
        return new ReleaseManifest { Version = version, Sequence = sequence, Rid = rid, Files = list };
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MinoLor.Update;

/// <summary>The <c>latest.json</c> contract: the latest version and its archives per architecture.</summary>
public sealed partial record LatestManifest
{
    public const int MaxBytes = 64 * 1024;
    public const int SchemaVersion = 1;
    public const string Product = "MinoLor";
    /// <summary>
    /// 1L &lt;&lt; 30 is 1 GiB per archive; 2L &lt;&lt; 30 is 2 GiB once unpacked.
    /// </summary>
    public const long MaxArchiveSize = 1L << 30;
    public const long MaxUnpackedSize = 2L << 30;
    public const int MaxNotesLength = 1000;

    /// <summary>Updater protocol versions that this build understands.</summary>
    public static readonly IReadOnlySet<long> KnownUpdaterProtocols = new HashSet<long> { 1 };

    public required string Version { get; init; }
    public required long Sequence { get; init; }
    public required long UpdaterProtocol { get; init; }
    public string Notes { get; init; } = "";
    public required IReadOnlyDictionary<string, ArchiveEntry> Architectures { get; init; }

    public ArchiveEntry? For(string rid) => Architectures.GetValueOrDefault(rid);

    // Names of the update area's own files and folders, which a version name can never be.
    private static readonly HashSet<string> ReservedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "download", "updater", "ready.json", "failed.json", "check.json", "pending.json", "health.json",
        "request.json", "update.lock", "updater.log", "recover.attempt",
    };

    /// <summary>
    /// Exact version syntax (<c>^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$</c>) plus the full NTFS portability check:
    /// the name becomes the folder <c>versions\{version}\</c>, so <c>CON</c>/<c>AUX</c>/<c>NUL</c>/a trailing
    /// dot or space are refused for the same path component that archive entries check — one contract
    /// (otherwise a name would pass that the update first downloads and then cannot create on NTFS).
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    internal static partial Regex VersionPattern();

    /// <summary>The RID must be win-arm64/win-x64/win-x86 (or any other <c>win-*</c>, but no free text).</summary>
    [GeneratedRegex(@"^win-[a-z0-9]{1,16}$", RegexOptions.CultureInvariant)]
    internal static partial Regex RidPattern();

    /// <summary>
    /// The name also must not be one of the area's own names or carry the ".staging-" or ".tmp-"
    /// markers of temporary names, such as those AtomicFile writes.
    /// </summary>
    public static bool IsValidVersion(string version) =>
        VersionPattern().IsMatch(version) && ReleasePath.IsValidSegment(version) &&
        !ReservedFolderNames.Contains(version) &&
        !version.Contains(".staging-", StringComparison.OrdinalIgnoreCase) &&
        !version.Contains(".tmp-", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// For example, "1.2.0" and "win-x64" give "MinoLor-1.2.0-win-x64.zip".
    /// </summary>
    public static string ArchiveName(string version, string rid) => $"MinoLor-{version}-{rid}.zip";

    public static LatestManifest Parse(ReadOnlyMemory<byte> utf8)
    {
        using var document = StrictJson.Parse(utf8, MaxBytes);
        var root = document.RootElement;
        // Any non-negative integer parses, so a different schema gets its own error instead of a
        // generic invalid value.
        if (StrictJson.Integer(root, "schemaVersion", 0, long.MaxValue) != SchemaVersion)
            throw new UpdateException(UpdateError.ManifestUnsupportedSchema);
        if (StrictJson.String(root, "product", 64) != Product)
            throw new UpdateException(UpdateError.ManifestProductMismatch);
        var version = StrictJson.String(root, "version", 64);
        if (!IsValidVersion(version)) throw StrictJson.Invalid("version", "pattern");
        // The sequence starts at 1; zero and negative values are refused.
        var sequence = StrictJson.Integer(root, "sequence", 1, long.MaxValue);
        var protocol = StrictJson.Integer(root, "updaterProtocol", 0, long.MaxValue);
        if (!KnownUpdaterProtocols.Contains(protocol))
            throw new UpdateException(UpdateError.ManifestUnsupportedUpdater, protocol.ToString());

        var notes = "";
        // Notes are optional and stay empty when absent; when present they must be a string.
        if (root.TryGetProperty("notes", out _))
        {
            notes = StrictJson.String(root, "notes", MaxNotesLength);
            // Line breaks and tabs are allowed; any other control character rejects the whole
            // manifest.
            if (notes.Any(c => char.IsControl(c) && c is not ('\n' or '\r' or '\t')))
                throw StrictJson.Invalid("notes", "control character");
        }

        var architectures = StrictJson.Required(root, "architectures");
        if (architectures.ValueKind != System.Text.Json.JsonValueKind.Object) throw StrictJson.Invalid("architectures", "not an object");
        // Keys compare ordinally, and the RID pattern already allows only lower case; a RID listed
        // twice makes Add throw.
        var map = new Dictionary<string, ArchiveEntry>(StringComparer.Ordinal);
        foreach (var property in architectures.EnumerateObject())
        {
            var rid = property.Name;
            if (!RidPattern().IsMatch(rid)) throw StrictJson.Invalid("architectures", "rid " + rid);
            var entry = property.Value;
            if (entry.ValueKind != System.Text.Json.JsonValueKind.Object) throw StrictJson.Invalid(rid, "not an object");
            var archive = StrictJson.String(entry, "archive", 200);
            // The archive name must be exactly the one derived from this version and RID, so an
            // entry cannot name another version's file.
            if (archive != ArchiveName(version, rid)) throw new UpdateException(UpdateError.ManifestArchiveName, archive);
            map.Add(rid, new ArchiveEntry(rid, archive, StrictJson.Sha256(entry, "sha256"),
                StrictJson.Integer(entry, "size", 1, MaxArchiveSize),
                StrictJson.Integer(entry, "unpackedSize", 1, MaxUnpackedSize)));
        }
        // An architectures object with no RID in it is refused.
        if (map.Count == 0) throw StrictJson.Invalid("architectures", "empty");
        return new LatestManifest
        {
            Version = version, Sequence = sequence, UpdaterProtocol = protocol, Notes = notes, Architectures = map,
        };
    }
}

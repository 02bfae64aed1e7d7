/*
 * Records here describe update-check state, failed versions and prepared releases, and
 * UpdateRequestStore saves update requests and health data as JSON using source-generated type
 * info. Writes go through AtomicFile into paths taken from UpdateLocations. Reads turn a missing,
 * oversized, unreadable or malformed file into null rather than an exception.
 */
using System.IO;
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MinoLor.Update;

public sealed record CheckState
{
    public DateTimeOffset? LastCheckUtc { get; init; }
    public string LastResult { get; init; } = "";
    public string? HashFailVersion { get; init; }
    public long HashFailSequence { get; init; }
    public int HashFailCount { get; init; }
    public string? DeclinedVersion { get; init; }
}

public sealed record UpdaterStatus(
    string Version,
    long Sequence,
    string Outcome,
    string Reason,
    bool DiscardReady,
    DateTimeOffset TimeUtc);

public sealed record FailedVersion(string Version, long Sequence, string Reason, DateTimeOffset TimeUtc);

/// <summary>
/// Immutable list of failed versions, capped at MaxEntries, with versions matched ignoring case.
/// </summary>
public sealed record FailedVersions
{
    public const int MaxEntries = 10;

    public IReadOnlyList<FailedVersion> Items { get; init; } = Array.Empty<FailedVersion>();

    public bool Contains(string version) =>
        Items.Any(f => string.Equals(f.Version, version, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns a new instance: drops any entry whose version matches ignoring case, appends the
    /// item last, then keeps the newest 10. Re-adding "1.2" when "1.2" is already listed moves it
    /// to the end without growing the list, and adding an eleventh distinct version drops the
    /// oldest.
    /// </summary>
    public FailedVersions Add(FailedVersion item) =>
        new()
        {
            Items = Items.Where(f =>
                !string.Equals(f.Version, item.Version, StringComparison.OrdinalIgnoreCase))
                .Append(item)
                .TakeLast(MaxEntries)
                .ToArray()
        };
}

public sealed record ReadyRelease(
    string Version,
    long Sequence,
    string Rid,
    string Folder,
    string ArchiveSha256,
    string ReleaseSha256,
    DateTimeOffset PreparedUtc);

public static class UpdateRequestStore
{
    public static void WriteRequest(UpdateLocations loc, UpdateRequest request, FileSecurity? security = null)
    {
        loc.EnsureRoot();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(request, RequestJsonContext.Default.UpdateRequest);
        AtomicFile.WriteAllBytes(loc.RequestFile, bytes, security);
    }

    public static UpdateRequest? ReadRequest(string path) =>
        Read(path, RequestJsonContext.Default.UpdateRequest);

    public static void WriteHealth(UpdateLocations loc, UpdateHealth health)
    {
        loc.EnsureRoot();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(health, RequestJsonContext.Default.UpdateHealth);
        AtomicFile.WriteAllBytes(loc.HealthFile, bytes);
    }

    public static UpdateHealth? ReadHealth(UpdateLocations loc) =>
        Read(loc.HealthFile, RequestJsonContext.Default.UpdateHealth);

    internal static T? Read<T>(string path, JsonTypeInfo<T> info) where T : class
    {
        try
        {
            var fi = new FileInfo(path);
            // Files over 1 MiB (1,048,576 bytes) are rejected before anything is read into memory.
            if (!fi.Exists || fi.Length > 1 * 1024 * 1024)
                return null;
            var bytes = File.ReadAllBytes(path);
            return JsonSerializer.Deserialize(bytes, info);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Only I/O, access, JSON and not-supported failures become null; any other exception
            // reaches the caller.
            return null;
        }
    }
}

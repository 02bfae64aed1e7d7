/*
 * Reads and writes the update area's JSON state files: the ready release, the failed-version list,
 * the updater status and the pending swap journal. Each public member pairs one file path of
 * UpdateLocations with one source-generated type info from StateJsonContext. Every write first
 * makes sure the area's root folder exists and then hands the serialized bytes to AtomicFile.
 * Every read goes through the reader that UpdateRequestStore also uses.
 */
using System.Security.AccessControl;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace MinoLor.Update;

/// <summary>The state files of an update area, through <see cref="StateJsonContext"/>. A missing or unreadable
/// file reads as null.</summary>
public static class UpdateStateStore
{
    public static ReadyRelease? ReadReady(UpdateLocations loc) => Read(loc.ReadyFile, StateJsonContext.Default.ReadyRelease);

    public static void WriteReady(UpdateLocations loc, ReadyRelease ready) =>
        Write(loc, loc.ReadyFile, ready, StateJsonContext.Default.ReadyRelease);

    /// <summary>The failed versions of <paramref name="loc"/> and, when given, of <paramref name="other"/> together.</summary>
    public static FailedVersions ReadFailed(UpdateLocations loc, UpdateLocations? other = null)
    {
        // Either file may be missing, so each one adds an empty list. Entries found in both areas
        // are kept twice, as they come.
        var items = (Read(loc.FailedFile, StateJsonContext.Default.FailedVersions)?.Items ?? []).AsEnumerable();
        if (other is not null) items = items.Concat(Read(other.FailedFile, StateJsonContext.Default.FailedVersions)?.Items ?? []);
        return new FailedVersions { Items = items.ToArray() };
    }

    /// <summary>
    /// Read, add, write on this area's file only. The other area is not passed to ReadFailed, so
    /// its entries are never copied here.
    /// </summary>
    public static void AddFailed(UpdateLocations loc, FailedVersion item) =>
        Write(loc, loc.FailedFile, ReadFailed(loc).Add(item), StateJsonContext.Default.FailedVersions);

    public static UpdaterStatus? ReadStatus(UpdateLocations loc) => Read(loc.StatusFile, StateJsonContext.Default.UpdaterStatus);

    public static void WriteStatus(UpdateLocations loc, UpdaterStatus status) =>
        Write(loc, loc.StatusFile, status, StateJsonContext.Default.UpdaterStatus);

    public static PendingSwap? ReadPending(UpdateLocations loc) => Read(loc.PendingFile, StateJsonContext.Default.PendingSwap);

    /// <summary>
    /// The optional security reaches the write unchanged. Only the pending journal takes it.
    /// </summary>
    public static void WritePending(UpdateLocations loc, PendingSwap pending, FileSecurity? security = null) =>
        Write(loc, loc.PendingFile, pending, StateJsonContext.Default.PendingSwap, security);

    private static void Write<T>(UpdateLocations loc, string path, T value, JsonTypeInfo<T> info, FileSecurity? security = null)
    {
        loc.EnsureRoot();
        AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, info), security);
    }

    // One reader for the update area's files: the one request.json and health.json use.
    private static T? Read<T>(string path, JsonTypeInfo<T> info) where T : class => UpdateRequestStore.Read(path, info);
}

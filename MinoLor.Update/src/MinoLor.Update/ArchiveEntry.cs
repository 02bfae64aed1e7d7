/*
 * Immutable description of one architecture's update archive, parsed from the manifest.
 */
namespace MinoLor.Update;

public sealed record ArchiveEntry(string Rid, string Archive, string Sha256, long Size, long UnpackedSize);

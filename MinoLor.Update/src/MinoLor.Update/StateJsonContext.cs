using System.Text.Json;
using System.Text.Json.Serialization;

namespace MinoLor.Update;

/// <summary>
/// Source-generated, AOT-safe JSON context for the updater's own state files.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(CheckState))]
[JsonSerializable(typeof(FailedVersions))]
[JsonSerializable(typeof(ReadyRelease))]
[JsonSerializable(typeof(PendingSwap))]
[JsonSerializable(typeof(UpdaterStatus))]
internal sealed partial class StateJsonContext : JsonSerializerContext;

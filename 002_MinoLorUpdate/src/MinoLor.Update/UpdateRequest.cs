using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MinoLor.Update;

/// <summary>Request JSON from the main app.</summary>
internal sealed record UpdateRequest(
    int             SchemaVersion,
    string          Version,
    long            Sequence,
    string          InstallDir,
    string          ReadyFolder,
    bool            Restart,
    string          Nonce,
    int             AppPid,
    IReadOnlyList<UpdateRequestFile> Files,
    int             ActiveIndex,
    DateTimeOffset  CreatedUtc);

/// <summary>Per-file payload in the request.</summary>
internal sealed record UpdateRequestFile(
    string Path,
    int    Page);

[JsonSerializable(typeof(UpdateRequest))]
[JsonSerializable(typeof(UpdateHealth))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
internal sealed partial class RequestJsonContext : JsonSerializerContext;

internal sealed record UpdateHealth(
    string         Nonce,
    string         Version,
    int            Pid,
    string         Stage,
    DateTimeOffset TimeUtc);

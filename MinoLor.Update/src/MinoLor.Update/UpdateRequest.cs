using System.Text.Json.Serialization;

namespace MinoLor.Update;

/// <summary>
/// One open document for the app to reopen after the update, with the page it was on.
/// </summary>
public sealed record UpdateRequestFile(string Path, int Page);

/// <summary>
/// The agent's request to the updater. The operation (apply/cleanup) isn't named - the updater decides from the
/// ready entry, so the agent and the updater can't get out of sync.
/// </summary>
public sealed record UpdateRequest(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("installDir")] string InstallDir,
    [property: JsonPropertyName("readyFolder")] string ReadyFolder,
    [property: JsonPropertyName("restart")] bool Restart,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("appPid")] int AppPid,
    [property: JsonPropertyName("files")] IReadOnlyList<UpdateRequestFile> Files,
    [property: JsonPropertyName("activeIndex")] int ActiveIndex,
    [property: JsonPropertyName("createdUtc")] DateTimeOffset CreatedUtc)
{
    /// <summary>Only schema this format is valid for.</summary>
    public const int CurrentSchema = 1;
}

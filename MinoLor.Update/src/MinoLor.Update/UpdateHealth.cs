using System.Text.Json.Serialization;

namespace MinoLor.Update;

/// <summary>
/// App's health form, written for the updater.
/// </summary>
public sealed record UpdateHealth(
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("pid")] int Pid,
    [property: JsonPropertyName("stage")] string Stage,
    [property: JsonPropertyName("timeUtc")] DateTimeOffset TimeUtc);

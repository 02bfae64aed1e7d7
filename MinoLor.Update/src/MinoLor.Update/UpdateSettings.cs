using System.Reflection;

namespace MinoLor.Update;

/// <summary>The running build's identity and update source; no base URL means updates are off.</summary>
public sealed record UpdateSettings
{
    /// <summary>Assembly metadata key of the update base URL, set by the build property <c>MinoLorUpdateUrl</c>.</summary>
    public const string UpdateUrlMetadata = "MinoLorUpdateUrl";

    public required string Version { get; init; }
    public required long Sequence { get; init; }
    public Uri? BaseUrl { get; init; }
    public bool Enabled => BaseUrl is not null;

    /// <summary>An absolute https URL without user info, query or fragment, its path ending in '/'; else null.</summary>
    public static Uri? ParseBaseUrl(string? url)
    {
        // TryCreate fails for null, so url is non-null past that test. Query and fragment are
        // checked on the raw string.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps ||
            u.UserInfo.Length > 0 || url!.Contains('?') || url.Contains('#'))
            return null;
        return u.AbsolutePath.EndsWith('/') ? u : new Uri(u.GetLeftPart(UriPartial.Path) + "/");
    }

    /// <summary>Reads the informational version (without <c>+commit</c>), the <c>SelvotixReleaseSequence</c>
    /// metadata and the update base URL metadata of <paramref name="assembly"/>.</summary>
    public static UpdateSettings FromAssembly(Assembly assembly)
    {
        // Falls back from the informational version to the assembly version's first three parts,
        // then to "0.0.0".
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToList();
        string? Meta(string key) => metadata.FirstOrDefault(m => m.Key == key)?.Value;
        // For example, "1.2.3+abc" gives "1.2.3". Missing or non-numeric sequence metadata gives
        // 0, which every ready entry with a positive sequence exceeds.
        return new UpdateSettings
        {
            Version = info.Split('+')[0],
            Sequence = long.TryParse(Meta("SelvotixReleaseSequence"), out var sequence) ? sequence : 0,
            BaseUrl = ParseBaseUrl(Meta(UpdateUrlMetadata)),
        };
    }
}

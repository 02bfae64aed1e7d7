/*
 * Builds the inputs of the update and setup tests: unique temporary folders, in-memory zips and
 * lower-case SHA-256 hex. It also builds release.json and latest.json documents whose sizes and
 * hashes match the given bytes. Stage hands such an archive to UpdateStager.Stage without any
 * HTTP.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using MinoLor.Update;

namespace MinoLor.Tests;

/// <summary>Temporary folders, zips and releases that the tests make.</summary>
internal static class TestFiles
{
    public static string NewFolder()
    {
        // Eight hex characters of a new GUID keep paths short. The folders are not removed here.
        var dir = Path.Combine(Path.GetTempPath(), "minolor-tests", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static byte[] Zip(IEnumerable<(string Name, byte[] Data)> entries)
    {
        using var buffer = new MemoryStream();
        // Disposing the archive before ToArray completes the zip in the buffer. leaveOpen keeps
        // the buffer readable afterwards.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in entries)
            {
                using var s = zip.CreateEntry(name).Open();
                s.Write(data);
            }
        return buffer.ToArray();
    }

    public static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>This test assembly carries the shared build identity (1.0.0, sequence 1), so it plays MinoLor.dll.</summary>
    public static byte[] IdentityDll => File.ReadAllBytes(typeof(TestFiles).Assembly.Location);

    /// <summary>
    /// These match the identity that IdentityDll carries, so the manifests built here agree with
    /// that DLL.
    /// </summary>
    public const string Version = "1.0.0";
    public const long Sequence = 1;

    public static Dictionary<string, byte[]> ReleaseFiles() => new()
    {
        ["MinoLor.exe"] = Encoding.ASCII.GetBytes("exe"),
        ["MinoLor.dll"] = IdentityDll,
        ["MinoLor.Setup.exe"] = Encoding.ASCII.GetBytes("setup"),
        ["docs/readme.txt"] = Encoding.ASCII.GetBytes("hello"),
    };

    /// <summary>
    /// With two dollar signs, single braces stay literal JSON. Each file's size and hash come from
    /// its own bytes, so the listed entries match the files.
    /// </summary>
    public static string ReleaseJson(IEnumerable<KeyValuePair<string, byte[]>> files, string version = Version) =>
        $$"""{"schemaVersion":1,"product":"MinoLor","version":"{{version}}","sequence":{{Sequence}},"rid":"win-x64","files":[{{string.Join(",", files.Select(f => $$"""{"path":"{{f.Key}}","size":{{f.Value.Length}},"sha256":"{{Sha(f.Value)}}"}"""))}}]}""";

    /// <summary>A release archive: the listed files, release.json and any extra entries.</summary>
    public static byte[] ReleaseZip(Dictionary<string, byte[]> listed, Dictionary<string, byte[]>? inZip = null) =>
        Zip((inZip ?? listed).Select(f => (f.Key, f.Value))
            .Append(("release.json", Encoding.UTF8.GetBytes(ReleaseJson(listed)))));

    /// <summary>
    /// extra is inserted just before architectures and must end with a comma. The final three
    /// braces are appended outside the raw literal, where a run of three braces would start an
    /// interpolation. unpackedSize is fixed at 100000000.
    /// </summary>
    public static string LatestJson(byte[] archive, string version = Version, string extra = "") =>
        $$$"""{"schemaVersion":1,"product":"MinoLor","version":"{{{version}}}","sequence":{{{Sequence}}},"updaterProtocol":1,{{{extra}}}"architectures":{"win-x64":{"archive":"MinoLor-{{{version}}}-win-x64.zip","sha256":"{{{Sha(archive)}}}","size":{{{archive.Length}}},"unpackedSize":100000000""" + "}}}";

    public static LatestManifest Latest(byte[] archive) => LatestManifest.Parse(Encoding.UTF8.GetBytes(LatestJson(archive)));

    /// <summary>Downloads nothing: writes the archive where the download would put it, then stages it.</summary>
    public static ReadyRelease Stage(UpdateLocations loc, byte[] archive, bool keepArchive = false)
    {
        var latest = Latest(archive);
        var entry = latest.For("win-x64")!;
        // The archive goes to the same path that UpdateAgent gives DownloadArchiveAsync, so the
        // stager sees what a real download would leave.
        var path = loc.Download(entry.Archive);
        // The download folder may not exist yet in a fresh area.
        Directory.CreateDirectory(loc.DownloadDir);
        File.WriteAllBytes(path, archive);
        return UpdateStager.Stage(path, latest, entry, loc, keepArchive: keepArchive);
    }
}

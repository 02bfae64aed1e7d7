/*
 * Exercises LatestManifest.Parse, ReleaseManifest.Parse, ReleasePath.IsValid and
 * LatestManifest.IsValidVersion on JSON built by TestFiles. Each refusal check starts from a valid
 * document and changes one thing by string replacement. It then compares the UpdateError carried
 * by the thrown UpdateException.
 */
using System.Text;
using MinoLor.Update;
using Xunit;

namespace MinoLor.Tests;

/// <summary>The latest.json and release.json contracts, the release path rule and the strict JSON reader.</summary>
public class ManifestTests
{
    /// <summary>
    /// Any bytes serve here, since only their length and SHA-256 end up in latest.json.
    /// </summary>
    private static readonly byte[] Archive = [1, 2, 3];

    private static UpdateError LatestError(string json) =>
        Assert.Throws<UpdateException>(() => LatestManifest.Parse(Encoding.UTF8.GetBytes(json))).Error;

    [Fact]
    public void LatestParsesItsContract()
    {
        // A UTF-8 byte order mark before the JSON is accepted. The notes keep their non-ASCII
        // text, and the escaped newline is decoded.
        var bom = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes(TestFiles.LatestJson(Archive, extra: "\"notes\":\"고침\\n\","))).ToArray();
        var latest = LatestManifest.Parse(bom);
        Assert.Equal(("1.0.0", 1L, "고침\n"), (latest.Version, latest.Sequence, latest.Notes));
        // For gives the entry of a runtime identifier, or null when the manifest has no entry for
        // it.
        Assert.Equal(Archive.Length, latest.For("win-x64")!.Size);
        Assert.Null(latest.For("win-arm64"));
    }

    [Fact]
    public void LatestRefusesWhatBreaksTheContract()
    {
        var good = TestFiles.LatestJson(Archive);
        Assert.Equal(UpdateError.ManifestUnsupportedSchema, LatestError(good.Replace("\"schemaVersion\":1", "\"schemaVersion\":2")));
        Assert.Equal(UpdateError.ManifestProductMismatch, LatestError(good.Replace("\"MinoLor\",", "\"Other\",")));
        Assert.Equal(UpdateError.ManifestUnsupportedUpdater, LatestError(good.Replace("\"updaterProtocol\":1", "\"updaterProtocol\":9")));
        // The archive name must agree with the manifest's version, so a 2.0.0 archive in a 1.0.0
        // manifest is refused.
        Assert.Equal(UpdateError.ManifestArchiveName, LatestError(good.Replace("MinoLor-1.0.0-win-x64.zip", "MinoLor-2.0.0-win-x64.zip")));
        Assert.Equal(UpdateError.ManifestInvalidField, LatestError(good.Replace("\"version\":\"1.0.0\"", "\"version\":\"CON\"")));
        // A fractional sequence, an unknown runtime key and an upper-case hash each count as an
        // invalid field, not as invalid JSON.
        Assert.Equal(UpdateError.ManifestInvalidField, LatestError(good.Replace("\"sequence\":1", "\"sequence\":1.5")));
        Assert.Equal(UpdateError.ManifestInvalidField, LatestError(good.Replace("\"win-x64\":", "\"linux-x64\":")));
        Assert.Equal(UpdateError.ManifestInvalidField, LatestError(good.Replace(TestFiles.Sha(Archive), TestFiles.Sha(Archive).ToUpperInvariant())));
        Assert.Equal(UpdateError.ManifestMissingField, LatestError(good.Replace("\"updaterProtocol\":1,", "")));
    }

    [Fact]
    public void StrictJsonRefusesDuplicatesCommentsTrailingCommasAndSize()
    {
        var good = TestFiles.LatestJson(Archive);
        Assert.Equal(UpdateError.ManifestDuplicateKey, LatestError(good.Replace("{\"schemaVersion\":1,", "{\"schemaVersion\":1,\"schemaVersion\":1,")));
        Assert.Equal(UpdateError.ManifestInvalidJson, LatestError(good[..^1] + ",}"));
        Assert.Equal(UpdateError.ManifestInvalidJson, LatestError("/*x*/" + good));
        Assert.Equal(UpdateError.ManifestInvalidJson, LatestError("[]"));
        // Padding with MaxBytes spaces keeps the JSON valid but pushes it over the limit, so only
        // the size check can refuse it.
        Assert.Equal(UpdateError.ManifestTooLarge, LatestError(good.Replace("\"product\"", new string(' ', LatestManifest.MaxBytes) + "\"product\"")));
    }

    [Fact]
    public void ReleaseManifestNeedsTheAppFilesAndUniquePaths()
    {
        var files = TestFiles.ReleaseFiles();
        var release = ReleaseManifest.Parse(Encoding.UTF8.GetBytes(TestFiles.ReleaseJson(files)));
        Assert.Equal(files.Count, release.Files.Count);

        UpdateError Error(Dictionary<string, byte[]> f) =>
            Assert.Throws<UpdateException>(() => ReleaseManifest.Parse(Encoding.UTF8.GetBytes(TestFiles.ReleaseJson(f)))).Error;
        Assert.Equal(UpdateError.ReleaseMissingFile, Error(files.Where(f => f.Key != "MinoLor.dll").ToDictionary()));
        // Paths collide without regard to case. A file path that is also the parent folder of
        // another entry collides too.
        Assert.Equal(UpdateError.ZipDuplicatePath, Error(new(files) { ["minolor.exe"] = [1] }));
        Assert.Equal(UpdateError.ZipDuplicatePath, Error(new(files) { ["docs/readme.txt/x"] = [1] }));
        Assert.Equal(UpdateError.ZipInvalidPath, Error(new(files) { ["../evil.dll"] = [1] }));
        // install-manifest.txt is the installer's own manifest name, so a release may not carry
        // it.
        Assert.Equal(UpdateError.ReleaseForbiddenFile, Error(new(files) { ["install-manifest.txt"] = [1] }));
    }

    /// <summary>
    /// Only relative paths with forward slashes pass. Empty segments, "..", backslashes, trailing
    /// dots and device names, even with an extension or a superscript digit, fail.
    /// </summary>
    [Theory]
    [InlineData("a/b.dll", true)]
    [InlineData("", false)]
    [InlineData("a//b", false)]
    [InlineData("..", false)]
    [InlineData("a\\b", false)]
    [InlineData("name.", false)]
    [InlineData("nul.txt", false)]
    [InlineData("lpt²", false)]
    public void ReleasePathAcceptsOnlyPortableRelativePaths(string path, bool valid) =>
        Assert.Equal(valid, ReleasePath.IsValid(path));

    [Fact]
    public void VersionNamesCannotBeStateFilesOrWorkFolders()
    {
        // A version names a folder in the update area, so names that could clash with its files or
        // work folders are refused, as is a leading hyphen.
        Assert.True(LatestManifest.IsValidVersion("1.2.3-beta_4"));
        Assert.False(LatestManifest.IsValidVersion("download"));
        Assert.False(LatestManifest.IsValidVersion("1.0.staging-x"));
        Assert.False(LatestManifest.IsValidVersion("-1"));
    }
}

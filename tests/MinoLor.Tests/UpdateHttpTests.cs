/*
 * Tests drive UpdateHttp against an in-memory HttpMessageHandler that answers each request through
 * a supplied function, so no network is touched. Each test builds a fresh client through Http,
 * with a fixed HTTPS base ending in /minolor/ and four five-second timeouts. The tests cover
 * fetching latest.json, checking a downloaded archive against the announced size and hash, keeping
 * redirects inside the base, parsing base URLs, and the order in which UpdateDecision.Evaluate
 * picks a verdict. One archive is built once and shared by every test, and the announced entries
 * are derived from those bytes.
 */
using System.Net;
using System.Text;
using MinoLor.Update;
using Xunit;

namespace MinoLor.Tests;

/// <summary>Checking for an update and downloading it, through a message handler in place of the network.</summary>
public class UpdateHttpTests
{
    /// <summary>
    /// TestFiles.Latest and LatestJson take size and hash from these bytes, so any altered copy
    /// disagrees with the announced entry.
    /// </summary>
    private static readonly byte[] Archive = TestFiles.ReleaseZip(TestFiles.ReleaseFiles());

    /// <summary>
    /// Takes the place of the whole network stack: every request the client sends ends here and is
    /// answered by the captured function.
    /// </summary>
    private sealed class Server(Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // Each requested URI is recorded in order, so a test can see every URL the client
            // asked for.
            Asked.Add(request.RequestUri!);
            var response = answer(request.RequestUri!);
            // Attaching the request makes the response look like one a real handler returns, with
            // its RequestMessage naming the URI that was asked.
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }

    private static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    /// <summary>
    /// A 302 whose Location may be relative, such as "/minolor/mirror/latest.json", which the
    /// client has to resolve against the base.
    /// </summary>
    private static HttpResponseMessage Redirect(string to) =>
        new(HttpStatusCode.Found) { Headers = { Location = new Uri(to, UriKind.RelativeOrAbsolute) } };

    /// <summary>
    /// The base ends with a slash, so it reads as a folder that every allowed URL must stay under.
    /// </summary>
    private static UpdateHttp Http(Server server) => new(new Uri("https://updates.example/minolor/"), "test", server,
        new UpdateHttpTimeouts(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)));

    [Fact]
    public async Task CheckFetchesLatestAndDecidesToDownload()
    {
        // Only the exact latest.json path is answered; any other URL gets 404, so a request for
        // the wrong address fails the test instead of passing unnoticed.
        var server = new Server(u => u.AbsolutePath == "/minolor/latest.json"
            ? Ok(Encoding.UTF8.GetBytes(TestFiles.LatestJson(Archive))) : new HttpResponseMessage(HttpStatusCode.NotFound));
        using var http = Http(server);
        var latest = await http.GetLatestAsync(CancellationToken.None);
        // The installed 0.9.0 at sequence 0 is older than the announced 1.0.0, and there are no
        // failures, no ready release and no free-space figure, so Download is expected and the
        // win-x64 entry comes out.
        var verdict = UpdateDecision.Evaluate(new UpdateSettings { Version = "0.9.0", Sequence = 0 }, latest, "win-x64",
            new CheckState(), new FailedVersions(), null, null, out var entry);
        Assert.Equal(UpdateVerdict.Download, verdict);
        Assert.Equal("MinoLor-1.0.0-win-x64.zip", entry!.Archive);
    }

    [Fact]
    public async Task DownloadChecksSizeAndHash()
    {
        var dir = TestFiles.NewFolder();
        var entry = TestFiles.Latest(Archive).For("win-x64")!;
        var target = Path.Combine(dir, entry.Archive);
        using (var http = Http(new Server(_ => Ok(Archive))))
            await http.DownloadArchiveAsync(entry, target, CancellationToken.None);
        Assert.Equal(Archive, File.ReadAllBytes(target));

        // Flipping the last bit keeps the length equal to the announced size, so only the hash
        // check can catch this copy.
        var tampered = (byte[])Archive.Clone();
        tampered[^1] ^= 1;
        using (var http = Http(new Server(_ => Ok(tampered))))
            Assert.Equal(UpdateError.HashMismatch, (await Assert.ThrowsAsync<UpdateException>(() =>
                http.DownloadArchiveAsync(entry, target, CancellationToken.None))).Error);
        // After a hash failure, neither the target nor its ".part" sibling may remain.
        Assert.False(File.Exists(target));
        Assert.False(File.Exists(target + ".part"));

        // One byte over the announced size gives ResponseTooLarge, while one byte short gives
        // SizeMismatch.
        using (var http = Http(new Server(_ => Ok([.. Archive, 0]))))
            Assert.Equal(UpdateError.ResponseTooLarge, (await Assert.ThrowsAsync<UpdateException>(() =>
                http.DownloadArchiveAsync(entry, target, CancellationToken.None))).Error);
        using (var http = Http(new Server(_ => Ok(Archive[..^1]))))
            Assert.Equal(UpdateError.SizeMismatch, (await Assert.ThrowsAsync<UpdateException>(() =>
                http.DownloadArchiveAsync(entry, target, CancellationToken.None))).Error);
    }

    [Fact]
    public async Task RedirectsStayInsideTheBase()
    {
        var latest = Encoding.UTF8.GetBytes(TestFiles.LatestJson(Archive));
        // The first request is redirected to a path inside the base, and the second request is
        // answered with the manifest.
        var inside = new Server(u => u.AbsolutePath == "/minolor/latest.json" ? Redirect("/minolor/mirror/latest.json") : Ok(latest));
        using (var http = Http(inside))
            Assert.Equal("1.0.0", (await http.GetLatestAsync(CancellationToken.None)).Version);

        async Task<UpdateError> Refused(Func<Uri, HttpResponseMessage> answer)
        {
            using var http = Http(new Server(answer));
            return (await Assert.ThrowsAsync<UpdateException>(() => http.GetLatestAsync(CancellationToken.None))).Error;
        }
        // A redirect to another host, a redirect to plain http and a redirect to a path outside
        // /minolor/ are each refused.
        Assert.Equal(UpdateError.RedirectNotAllowed, await Refused(_ => Redirect("https://evil.example/minolor/latest.json")));
        Assert.Equal(UpdateError.RedirectNotAllowed, await Refused(_ => Redirect("http://updates.example/minolor/latest.json")));
        Assert.Equal(UpdateError.RedirectNotAllowed, await Refused(_ => Redirect("/other/latest.json")));
        // Every answer redirects to its own path plus "x", which stays inside the base forever, so
        // the redirect limit has to end it rather than the base rule.
        Assert.Equal(UpdateError.TooManyRedirects, await Refused(u => Redirect(u.AbsolutePath + "x")));
        Assert.Equal(UpdateError.HttpStatus, await Refused(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
    }

    [Fact]
    public void BaseUrlMustBePlainHttps()
    {
        Assert.Equal("https://h.example/a/", UpdateSettings.ParseBaseUrl("https://h.example/a")!.AbsoluteUri);
        Assert.Null(UpdateSettings.ParseBaseUrl("http://h.example/a/"));
        Assert.Null(UpdateSettings.ParseBaseUrl("https://user@h.example/a/"));
        Assert.Null(UpdateSettings.ParseBaseUrl("https://h.example/a/?q=1"));
        // Settings that set only Version and Sequence carry no usable base URL, so the constructor
        // throws.
        Assert.Throws<UpdateException>(() => new UpdateHttp(new UpdateSettings { Version = "1", Sequence = 1 }, "win-x64"));
    }

    [Fact]
    public void DecisionVerdictsComeInOrder()
    {
        var latest = TestFiles.Latest(Archive);
        var older = new UpdateSettings { Version = "0.9.0", Sequence = 0 };
        // The defaults give a download case: win-x64, an empty check state, no failures, no ready
        // release and no free-space figure. Each assertion then changes one input.
        UpdateVerdict Evaluate(UpdateSettings current, string rid = "win-x64", CheckState? check = null,
            FailedVersions? failed = null, ReadyRelease? ready = null, long? free = null) =>
            UpdateDecision.Evaluate(current, latest, rid, check ?? new(), failed ?? new(), ready, free, out _);

        // No entry exists for win-arm64.
        Assert.Equal(UpdateVerdict.NoArchitecture, Evaluate(older, rid: "win-arm64"));
        // Sequence 1 equals the announced sequence, so the release counts as not newer even though
        // the version string is lower.
        Assert.Equal(UpdateVerdict.NotNewer, Evaluate(new UpdateSettings { Version = "0.9.0", Sequence = 1 }));
        // The version string matches 1.0.0 although the sequence is lower, and that gives
        // SameVersion rather than a download.
        Assert.Equal(UpdateVerdict.SameVersion, Evaluate(new UpdateSettings { Version = "1.0.0", Sequence = 0 }));
        Assert.Equal(UpdateVerdict.FailedBefore, Evaluate(older,
            failed: new FailedVersions().Add(new FailedVersion("1.0.0", 1, "check", DateTimeOffset.UtcNow))));
        var folder = TestFiles.NewFolder();
        // A ready release for the same version and sequence, carrying the archive's hash, is
        // already prepared.
        Assert.Equal(UpdateVerdict.AlreadyReady, Evaluate(older, ready: new ReadyRelease("1.0.0", 1, "win-x64", folder,
            TestFiles.Sha(Archive), "", DateTimeOffset.UtcNow)));
        // The failure count for exactly 1.0.0 at sequence 1 has reached the limit.
        Assert.Equal(UpdateVerdict.HashFailuresExceeded, Evaluate(older,
            check: new CheckState { HashFailVersion = "1.0.0", HashFailSequence = 1, HashFailCount = UpdateDecision.MaxHashFailures }));
        // A free space of one byte cannot hold the archive.
        Assert.Equal(UpdateVerdict.NotEnoughDisk, Evaluate(older, free: 1));
    }
}

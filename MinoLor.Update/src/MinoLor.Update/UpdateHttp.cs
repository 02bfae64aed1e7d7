/*
 * Fetches the update manifest and per-architecture archives over HTTPS from one configured base
 * URL, following redirects by hand so every hop must stay on the base host, port and path prefix.
 * GetLatestAsync and DownloadArchiveAsync both open requests through OpenAsync, then stream the
 * body through CopyLimitedAsync under a byte limit and a per-read idle timeout. Each public call
 * links the caller's token with its own total deadline. A cancellation the caller did not ask for
 * surfaces as a Timeout UpdateException, and IO failures surface as Network errors. Archives land
 * in a ".part" file and are moved into place only after size and SHA-256 checks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace MinoLor.Update;

public sealed class UpdateHttp : IDisposable
{
    /// <summary>
    /// Redirects at hop 0, 1 and 2 are followed, so a fourth redirect response throws
    /// TooManyRedirects.
    /// </summary>
    public const int MaxRedirects = 3;
    private const int BufferSize = 81920;
    private readonly HttpClient _client;
    private readonly Uri _base;
    private readonly string _userAgent;
    private readonly UpdateHttpTimeouts _timeouts;

    /// <summary>
    /// A null BaseUrl means updates are disabled. The handler turns off automatic redirects,
    /// cookies and decompression so OpenAsync sees every redirect and the byte counts and hashes
    /// cover the raw body.
    /// </summary>
    public UpdateHttp(UpdateSettings settings, string rid) : this(
        settings.BaseUrl ?? throw new UpdateException(UpdateError.HttpsRequired, "updates disabled"),
        $"MinoLor/{settings.Version} ({rid})",
        new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = UpdateHttpTimeouts.Default.Connect,
            UseProxy = true,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        },
        UpdateHttpTimeouts.Default)
    {
    }

    /// <summary>
    /// The base URL is re-validated through UpdateSettings.ParseBaseUrl, and a null result is
    /// refused as HttpsRequired.
    /// </summary>
    internal UpdateHttp(Uri baseUrl, string userAgent, HttpMessageHandler handler, UpdateHttpTimeouts timeouts)
    {
        _base = UpdateSettings.ParseBaseUrl(baseUrl.OriginalString)
                ?? throw new UpdateException(UpdateError.HttpsRequired, baseUrl.OriginalString);
        _userAgent = userAgent;
        _timeouts = timeouts;
        // The client timeout is disabled because deadlines come from the linked total and idle
        // token sources instead.
        _client = new HttpClient(handler, disposeHandler: true) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    public Uri BaseUrl => _base;

    public async Task<LatestManifest> GetLatestAsync(CancellationToken cancel)
    {
        using var total = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The total deadline spans headers and body together.
        total.CancelAfter(_timeouts.ManifestTotal);
        try
        {
            using var response = await OpenAsync("latest.json", total.Token).ConfigureAwait(false);
            var declared = response.Content.Headers.ContentLength;
            // A missing Content-Length passes here, and the 64 KiB limit is then enforced while
            // copying.
            if (declared is > LatestManifest.MaxBytes)
                throw new UpdateException(UpdateError.ResponseTooLarge, $"Content-Length {declared}");

            using var buffer = new MemoryStream();
            await CopyLimitedAsync(response, buffer, LatestManifest.MaxBytes, null, total.Token).ConfigureAwait(false);
            // GetBuffer can return more capacity than was written, so the slice is cut to Length.
            // The int cast cannot overflow under MaxBytes.
            return LatestManifest.Parse(buffer.GetBuffer().AsMemory(0, (int)buffer.Length));
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The caller did not cancel, so the total or idle timer fired.
            throw new UpdateException(UpdateError.Timeout, "latest.json");
        }
        catch (IOException e)
        {
            throw new UpdateException(UpdateError.Network, e.Message, e);
        }
    }

    public async Task DownloadArchiveAsync(ArchiveEntry entry, string destination, CancellationToken cancel)
    {
        // Re-derives the version from the archive name and rebuilds the expected name, so a
        // malformed entry is refused before any network request.
        if (entry.Archive != LatestManifest.ArchiveName(ExtractVersion(entry), entry.Rid))
            throw new UpdateException(UpdateError.InvalidResource, entry.Archive);

        var part = destination + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // Removes any earlier file so a failed attempt never leaves an old archive under the final
        // name.
        File.Delete(destination);

        using var total = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        total.CancelAfter(_timeouts.ArchiveTotal);
        var ok = false;
        try
        {
            using var response = await OpenAsync(entry.Archive, total.Token).ConfigureAwait(false);
            // An absent header passes. A larger declared length is reported as too large, a
            // smaller one as a size mismatch.
            if (response.Content.Headers.ContentLength is { } declared && declared != entry.Size)
                throw new UpdateException(declared > entry.Size ? UpdateError.ResponseTooLarge : UpdateError.SizeMismatch,
                    $"Content-Length {declared} ≠ {entry.Size}");

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long written;
            await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None,
                             BufferSize, FileOptions.Asynchronous))
            {
                // With the limit set to entry.Size, a longer body throws during the copy and a
                // shorter one is caught by the check below.
                written = await CopyLimitedAsync(response, file, entry.Size, sha, total.Token).ConfigureAwait(false);
                await file.FlushAsync(total.Token).ConfigureAwait(false);
            }

            if (written != entry.Size)
                throw new UpdateException(UpdateError.SizeMismatch, $"{written} ≠ {entry.Size}");
            // The lowercase hex digest must equal the manifest string exactly.
            if (Convert.ToHexStringLower(sha.GetHashAndReset()) != entry.Sha256)
                throw new UpdateException(UpdateError.HashMismatch, entry.Archive);

            // The final name appears only after both size and hash have matched.
            File.Move(part, destination, overwrite: true);
            ok = true;
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new UpdateException(UpdateError.Timeout, entry.Archive);
        }
        catch (IOException e)
        {
            throw new UpdateException(UpdateError.Network, e.Message, e);
        }
        finally
        {
            // Any failure, including a hash mismatch, removes both the partial and the final file.
            if (!ok)
            {
                TryDelete(part);
                TryDelete(destination);
            }
        }
    }

    /// <summary>
    /// Example: Archive "MinoLor-1.2.0-win-x64.zip" with Rid "win-x64" gives suffix "-win-x64.zip"
    /// and version "1.2.0". The length check rules out an empty middle.
    /// </summary>
    private static string ExtractVersion(ArchiveEntry e)
    {
        var suffix = "-" + e.Rid + ".zip";
        if (!e.Archive.StartsWith("MinoLor-", StringComparison.Ordinal)
            || !e.Archive.EndsWith(suffix, StringComparison.Ordinal)
            || e.Archive.Length <= "MinoLor-".Length + suffix.Length)
            throw new UpdateException(UpdateError.InvalidResource, e.Archive);
        var v = e.Archive["MinoLor-".Length..^suffix.Length];
        if (!LatestManifest.IsValidVersion(v))
            throw new UpdateException(UpdateError.InvalidResource, e.Archive);
        return v;
    }

    private async Task<HttpResponseMessage> OpenAsync(string name, CancellationToken total)
    {
        // The name must be one valid path segment. '%' and '#' are refused so escaping cannot be
        // doubled and no fragment can be introduced.
        if (!ReleasePath.IsValidSegment(name) || name.Contains('%') || name.Contains('#'))
            throw new UpdateException(UpdateError.InvalidResource, name);

        var url = new Uri(_base, Uri.EscapeDataString(name));
        if (!IsAllowed(url))
            throw new UpdateException(UpdateError.InvalidResource, name);

        for (var hop = 0; ; hop++)
        {
            // A request message cannot be sent twice, so each hop builds a new one.
            using var request = new HttpRequestMessage(HttpMethod.Get, url)
            {
                Version = HttpVersion.Version11,
                VersionPolicy = HttpVersionPolicy.RequestVersionOrHigher,
            };
            request.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
            // No-cache keeps intermediaries from serving a stale manifest. Identity encoding keeps
            // the body uncompressed for size and hash checks.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));

            HttpResponseMessage response;
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(total))
            {
                // The idle timer here bounds only the wait for response headers.
                idle.CancelAfter(_timeouts.Idle);
                try
                {
                    // Reading only the headers lets the body be streamed and size-limited in
                    // CopyLimitedAsync.
                    response = await _client
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token)
                        .ConfigureAwait(false);
                }
                catch (HttpRequestException e)
                {
                    throw new UpdateException(UpdateError.Network, e.Message, e);
                }
            }

            var code = (int)response.StatusCode;
            if (code is 301 or 302 or 303 or 307 or 308)
            {
                // Location is read before disposing the response.
                var location = response.Headers.Location;
                response.Dispose();
                if (hop >= MaxRedirects)
                    throw new UpdateException(UpdateError.TooManyRedirects, url.AbsoluteUri);
                if (location is null)
                    throw new UpdateException(UpdateError.RedirectNotAllowed, "no Location");
                // A relative Location is resolved against the current hop's URL, not the base.
                var target = location.IsAbsoluteUri ? location : new Uri(url, location);
                // SafeForLog keeps query, user info and port out of the error text.
                if (!IsAllowed(target))
                    throw new UpdateException(UpdateError.RedirectNotAllowed, SafeForLog(target));
                url = target;
                continue;
            }

            // Every other status, including 206 and 304, is rejected.
            if (code != 200)
            {
                response.Dispose();
                throw new UpdateException(UpdateError.HttpStatus, code.ToString());
            }

            // The final URI must still be within the allowed prefix (defensive: the handler may not follow redirects anyway).
            var finalUri = response.RequestMessage?.RequestUri;
            if (finalUri != null && !IsAllowed(finalUri))
            {
                response.Dispose();
                throw new UpdateException(UpdateError.RedirectNotAllowed, SafeForLog(finalUri));
            }

            // Ownership passes to the caller, which disposes the response.
            return response;
        }
    }

    internal bool IsAllowed(Uri u)
    {
        // Every candidate must be absolute HTTPS on the base host, compared case-insensitively,
        // and the base port, with no user info, query or fragment.
        if (!u.IsAbsoluteUri || u.Scheme != Uri.UriSchemeHttps) return false;
        if (!string.Equals(u.Host, _base.Host, StringComparison.OrdinalIgnoreCase)) return false;
        if (u.Port != _base.Port) return false;
        if (u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0) return false;

        // The escaped path is compared ordinally against the base's escaped AbsolutePath prefix.
        var path = u.GetComponents(UriComponents.Path | UriComponents.KeepDelimiter, UriFormat.UriEscaped);
        if (!path.StartsWith(_base.AbsolutePath, StringComparison.Ordinal)) return false;

        // Decoding catches escaped backslashes or "." and ".." segments that the escaped prefix
        // check would let through.
        var decoded = Uri.UnescapeDataString(path);
        if (decoded.Contains('\\') || decoded.Split('/').Any(s => s is ".." or "."))
            return false;
        return true;
    }

    private static string SafeForLog(Uri u) => u.Scheme + "://" + u.Host + u.AbsolutePath;

    private async Task<long> CopyLimitedAsync(HttpResponseMessage response, Stream target, long limit,
        IncrementalHash? sha, CancellationToken total)
    {
        // Returns the number of bytes copied. Exceeding the limit throws before the offending
        // chunk is hashed or written.
        await using var source = await response.Content.ReadAsStreamAsync(total).ConfigureAwait(false);
        var buffer = new byte[BufferSize];
        long copied = 0;
        while (true)
        {
            int n;
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(total))
            {
                // Each read gets a fresh idle timer, so a slow but steady transfer continues while
                // the linked total deadline still caps the whole download.
                idle.CancelAfter(_timeouts.Idle);
                try
                {
                    n = await source.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                }
                catch (HttpRequestException e)
                {
                    throw new UpdateException(UpdateError.Network, e.Message, e);
                }
            }

            // A zero-byte read marks the end of the body.
            if (n == 0) break;
            copied += n;
            if (copied > limit)
                throw new UpdateException(UpdateError.ResponseTooLarge, $"> {limit} B");
            sha?.AppendData(buffer, 0, n);
            await target.WriteAsync(buffer.AsMemory(0, n), total).ConfigureAwait(false);
        }
        return copied;
    }

    private static void TryDelete(string path)
    {
        // Cleanup errors are swallowed so the finally block does not replace the exception that
        // caused the cleanup.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// disposeHandler: true means this also disposes the handler passed to the constructor.
    /// </summary>
    public void Dispose() => _client.Dispose();
}

using System.Net;
using System.Net.Http.Headers;
using MELLATRA.Core.Interfaces;
using MELLATRA.Core.Models;
using MELLATRA.Network.Bandwidth;
using MELLATRA.Network.Proxy;

namespace MELLATRA.Network.Http;

/// <summary>
/// HTTP and HTTPS downloads over one HttpClient, with byte ranges where the server offers them.
/// </summary>
public class HttpProtocolHandler : IProtocolHandler
{
    private const int BufferSize = 80 * 1024;

    private readonly HttpClient _http;

    public HttpProtocolHandler(ProxyConfig? proxy = null)
    {
        var handler = new SocketsHttpHandler();
        if (proxy is { Enabled: true } && !string.IsNullOrWhiteSpace(proxy.Address))
        {
            handler.Proxy = new WebProxy(proxy.Address);
            handler.UseProxy = true;
        }

        // A large download runs far longer than the default 100 s timeout; the token ends it instead.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public bool CanHandle(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public async Task<ServerFileInfo> GetFileInfoAsync(string url, Dictionary<string, string> headers, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Head, url, headers);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        ContentDispositionHeaderValue? disposition = response.Content.Headers.ContentDisposition;
        string? fileName = disposition?.FileNameStar ?? disposition?.FileName?.Trim('"');
        if (string.IsNullOrWhiteSpace(fileName))
        {
            // The final URL, after redirects, names the file when the server does not
            Uri finalUri = response.RequestMessage?.RequestUri ?? new Uri(url);
            fileName = Path.GetFileName(Uri.UnescapeDataString(finalUri.AbsolutePath));
        }

        return new ServerFileInfo
        {
            FileSize = response.Content.Headers.ContentLength ?? -1,
            FileName = fileName,
            SupportsRanges = response.Headers.AcceptRanges.Contains("bytes")
        };
    }

    public async Task DownloadSegmentAsync(
        DownloadSegment segment,
        string url,
        Dictionary<string, string> headers,
        IProgress<long> progress,
        CancellationToken ct = default)
    {
        // An End of 0 is the single segment of a file whose size is unknown: the whole body is read.
        bool rangeKnown = segment.End > 0;
        long offset = segment.Start + segment.Downloaded;

        using var request = CreateRequest(HttpMethod.Get, url, headers);
        if (rangeKnown)
        {
            request.Headers.Range = new RangeHeaderValue(offset, segment.End);
        }

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        await using Stream body = await response.Content.ReadAsStreamAsync(ct);
        // Unbuffered, so every byte counted in Downloaded is already in the file
        await using var file = new FileStream(
            segment.TempFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, bufferSize: 0, useAsync: true);
        // A resume continues right after the bytes already written
        file.SetLength(segment.Downloaded);
        file.Seek(0, SeekOrigin.End);

        var buffer = new byte[BufferSize];

        // A server that ignores the range answers 200 with the whole file, so the part before the
        // offset is read and dropped.
        long skip = response.StatusCode == HttpStatusCode.PartialContent ? 0 : offset;
        while (skip > 0)
        {
            int n = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, skip)), ct);
            if (n == 0)
            {
                break;
            }

            skip -= n;
        }

        while (!rangeKnown || segment.Downloaded < segment.Length)
        {
            int wanted = rangeKnown ? (int)Math.Min(buffer.Length, segment.Remaining) : buffer.Length;
            int read = await body.ReadAsync(buffer.AsMemory(0, wanted), ct);
            if (read == 0)
            {
                break;
            }

            await BandwidthLimiter.Instance.WaitAsync(read, ct);
            await file.WriteAsync(buffer.AsMemory(0, read), ct);
            segment.Downloaded += read;
            progress.Report(read);
        }

        if (rangeKnown && segment.Downloaded < segment.Length)
        {
            throw new IOException(
                $"Connection closed at byte {segment.Start + segment.Downloaded} of range {segment.Start}-{segment.End}.");
        }
    }

    private static HttpRequestMessage CreateRequest(HttpMethod method, string url, Dictionary<string, string> headers)
    {
        var request = new HttpRequestMessage(method, url);
        foreach ((string name, string value) in headers)
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        return request;
    }
}

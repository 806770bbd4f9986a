/*
 * Streams an HTTP response body into a new uniquely named temp .zip and returns its path; the
 * caller owns deleting it.
 */
using System.IO;

namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public class HttpFileDownloader : IFileDownloader
{
    private readonly HttpClient _http;

    public HttpFileDownloader(HttpClient http)
    {
        _http = http;
    }

    public async Task<string> DownloadToTempAsync(string url, CancellationToken ct = default)
    {
        var tempPath = Path.Combine(Path.GetTempPath(), $"acmcp-update-{Guid.NewGuid()}.zip");

        // ResponseHeadersRead lets the body be copied in chunks instead of buffered; a non-success
        // status throws before any file is created.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        await using var fileStream = File.Create(tempPath);
        await stream.CopyToAsync(fileStream, ct);

        return tempPath;
    }
}

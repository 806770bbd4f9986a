/*
 * Builds a small update package in memory and a manifest that points every asset at it with its
 * SHA-256. It then serves both over a local HttpListener on a free port until disposed. The
 * constructor does all of the setup and starts the serve loop, so ManifestUri can be used as soon
 * as construction returns.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace PluginTests;

/// <summary>
/// The update site for auto-update tests: an HTTP server on 127.0.0.1 that serves manifest.json and
/// pkg.zip, a package holding X.bundle/Contents/{version}/payload.txt and X.bundle/PackageContents.xml.
/// </summary>
internal sealed class UpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Maps request paths such as /pkg.zip to response bytes. The constructor fills it, and Serve
    /// only reads it.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();

    /// <param name="assets">(platform, version) per manifest asset; each points at pkg.zip.</param>
    /// <param name="banner">locale → banner description.</param>
    public UpdateServer(string packageVersion, (string platform, string version)[] assets, Dictionary<string, string> banner)
    {
        using (var zip = new MemoryStream())
        {
            // The archive is disposed before ToArray so that its central directory gets written.
            // Reading the stream earlier would give an incomplete zip.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(archive.CreateEntry($"X.bundle/Contents/{packageVersion}/payload.txt").Open())) w.Write("payload");
                using (var w = new StreamWriter(archive.CreateEntry("X.bundle/PackageContents.xml").Open())) w.Write("<ApplicationPackage />");
            }
            _files["/pkg.zip"] = zip.ToArray();
        }
        // The hash covers exactly the bytes served, as upper-case hex.
        Sha256 = Convert.ToHexString(SHA256.HashData(_files["/pkg.zip"]));
        _files["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            assets = assets.Select(a => new { a.platform, a.version, filename = "pkg.zip", sha256 = Sha256 }),
            banner = banner.ToDictionary(b => b.Key, b => new { title = "Update", description = b.Value, moreInfoLink = new { href = "http://127.0.0.1/notes", text = "Notes" } })
        });

        // Port 0 lets the operating system pick a free port. The probe is stopped so that
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        ManifestUri = new Uri($"http://127.0.0.1:{port}/manifest.json");
        _ = Task.Run(Serve);
    }

    public Uri ManifestUri { get; }

    /// <summary>The package's real hash.</summary>
    public string Sha256 { get; }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // An unknown path gets a 404 with an empty body.
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            // Closing the response sends it and frees the connection for the next request.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

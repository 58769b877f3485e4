// Stand-in for the maker's update server, which can't be had. A track is a folder holding
// manifest.json (the manifest's fixed fields) and package/. At start each track's package is built
// (a zip of package/ when custom.fileName ends in .zip or is missing, else package/<fileName>), and the manifest
// gets what it must say of it: length, custom.length, custom.sha512 and custom.downloadUrl.
// GET /<target>/<track> answers the manifest; the package is served for GET and HEAD, and
// "Range: bytes=N-" gets 206 with the rest. At start the test root CA is trusted for the current
// user, so that the installer's signer check can build its chain.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace UpdateServer;

public static class UpdateServerApp
{
    public static WebApplication Create(string url, string tracksDirectory, long throttleBytesPerSecond)
    {
        TrustTestRoot();

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var packageDirectory = Directory.CreateTempSubdirectory("update-server-").FullName;
        var tracks = Directory.GetDirectories(tracksDirectory).ToDictionary(
            trackDirectory => Path.GetFileName(trackDirectory),
            trackDirectory => BuildTrack(trackDirectory, packageDirectory, url.TrimEnd('/')));

        app.MapGet("/{**target}", (string target) =>
            tracks.TryGetValue(target.TrimEnd('/').Split('/')[^1], out var track)
                ? Results.Text(track.Manifest.ToJsonString(), "application/json")
                : Results.NotFound());

        app.MapMethods("/packages/{track}/{fileName}", [HttpMethods.Get, HttpMethods.Head], async (HttpContext context, string track) =>
        {
            if (tracks.TryGetValue(track, out var found))
                await ServePackageAsync(context, found.PackagePath, throttleBytesPerSecond, app.Lifetime.ApplicationStopping);
            else
                context.Response.StatusCode = StatusCodes.Status404NotFound;
        });

        app.Lifetime.ApplicationStopped.Register(() => Directory.Delete(packageDirectory, true));
        return app;
    }

    private static void TrustTestRoot()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(X509CertificateLoader.LoadCertificateFromFile(Path.Combine(AppContext.BaseDirectory, "root.pem")));
    }

    private static (JsonNode Manifest, string PackagePath) BuildTrack(string trackDirectory, string packageDirectory, string baseUrl)
    {
        var trackName = Path.GetFileName(trackDirectory);
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(trackDirectory, "manifest.json")))!;
        var custom = manifest["custom"]!;
        // A manifest without fileName (which the installer refuses) still gets a zip to point at.
        var fileName = (string?)custom["fileName"] ?? trackName + ".zip";
        var contentDirectory = Path.Combine(trackDirectory, "package");

        string packagePath;
        if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            packagePath = Path.Combine(packageDirectory, trackName + ".zip");
            using var zip = ZipFile.Open(packagePath, ZipArchiveMode.Create);
            foreach (var file in Directory.GetFiles(contentDirectory, "*", SearchOption.AllDirectories).Order())
                zip.CreateEntryFromFile(file, Path.GetRelativePath(contentDirectory, file));
        }
        else
        {
            packagePath = Path.Combine(contentDirectory, fileName);
        }

        using (var package = File.OpenRead(packagePath))
        {
            manifest["length"] = package.Length;
            custom["length"] = package.Length;
            custom["sha512"] = Convert.ToHexString(SHA512.HashData(package)).ToLowerInvariant();
        }
        custom["downloadUrl"] = $"{baseUrl}/packages/{trackName}/{Uri.EscapeDataString(fileName)}";
        return (manifest, packagePath);
    }

    /// <summary>
    /// A download in progress is dropped when the server stops.
    /// </summary>
    private static async Task ServePackageAsync(HttpContext context, string packagePath, long throttleBytesPerSecond, CancellationToken stopping)
    {
        await using var package = File.OpenRead(packagePath);
        long start = context.Request.GetTypedHeaders().Range?.Ranges.FirstOrDefault()?.From ?? 0;
        context.Response.Headers.AcceptRanges = "bytes";
        if (start > 0)
        {
            context.Response.StatusCode = StatusCodes.Status206PartialContent;
            context.Response.Headers.ContentRange = $"bytes {start}-{package.Length - 1}/{package.Length}";
        }
        context.Response.ContentLength = package.Length - start;
        if (HttpMethods.IsHead(context.Request.Method))
            return;

        using var aborted = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);
        // With a throttle, a tenth of a second's worth is sent at a time.
        var buffer = new byte[throttleBytesPerSecond > 0 ? Math.Clamp(throttleBytesPerSecond / 10, 1, 81920) : 81920];
        package.Seek(start, SeekOrigin.Begin);
        int read;
        while ((read = await package.ReadAsync(buffer, aborted.Token)) > 0)
        {
            await context.Response.Body.WriteAsync(buffer.AsMemory(0, read), aborted.Token);
            if (throttleBytesPerSecond > 0)
            {
                await context.Response.Body.FlushAsync(aborted.Token);
                await Task.Delay(TimeSpan.FromSeconds((double)read / throttleBytesPerSecond), aborted.Token);
            }
        }
    }
}

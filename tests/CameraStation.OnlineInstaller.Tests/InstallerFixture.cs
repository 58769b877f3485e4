/*
 * Prepares one shared environment for every test in the collection. The constructor creates a
 * temporary root, finds the repository by walking up to the solution file, writes five tracks and
 * starts two update servers on free loopback ports. It then sets process-wide environment
 * variables, which tests running in this process and child processes started by
 * HeadlessProgram.Run both see. The assembly attribute turns off test parallelization, because
 * those variables and the throttled server are shared state.
 */
using System.Net;
using System.Security.Cryptography;
using System.Net.Sockets;
using CameraStation.OnlineInstaller.InstallerWizard;
using Microsoft.AspNetCore.Builder;
using UpdateServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CameraStation.OnlineInstaller.Tests;

/// <summary>
/// Starts the stand-in update server on tracks of the tests' own (and a throttled second one for
/// the download tests), and points the update tool, msiexec and the registry at this run's folder.
/// </summary>
public sealed class InstallerFixture : IDisposable
{
    /// <summary>
    /// Used both as the length of the large installer's text and as the throttled server's rate in
    /// bytes per second.
    /// </summary>
    public const long LargePackageSize = 3 * 1024 * 1024;

    private readonly string tracksDirectory;
    /// <summary>
    /// Reassigned by RestartThrottledServer, so StopThrottledServerAsync stops the latest instance.
    /// </summary>
    private WebApplication throttledServer;

    public InstallerFixture()
    {
        // Every tracks, registry and log path lives under this root, which Dispose deletes.
        Root = Directory.CreateTempSubdirectory("installer-tests-").FullName;
        var repository = AppContext.BaseDirectory;
        // Starts in the test binaries' folder and moves to each parent in turn until the folder
        // holding the solution file is reached.
        while (!File.Exists(Path.Combine(repository, "CameraStation.OnlineInstaller.slnx")))
            repository = Path.GetDirectoryName(repository)!;
        // Appended to the installers that must pass the signer check; the unsigned track leaves it
        // out.
        var leafCertificate = File.ReadAllText(Path.Combine(repository, "stubs", "certs", "leaf.pem"));

        tracksDirectory = Path.Combine(Root, "tracks");
        WriteTrack("active", "1.0.1", "Setup.zip", "Setup.msi", "installer\n" + leafCertificate);
        WriteTrack("beta", "1.1.0", "Setup.zip", "Setup.msi", "installer\n" + leafCertificate);
        // The manifest gets no fileName field, which the installer tests expect to be reported as
        // a manifest error.
        WriteTrack("nofilename", "1.2.0", null, "Setup.msi", "installer\n" + leafCertificate);
        WriteTrack("unsigned", "1.3.0", "Setup.zip", "Setup.msi", "installer without a signer\n");
        // 3,145,728 × 3 / 4 = 2,359,296 random bytes encode to exactly 3,145,728 base64
        // characters, followed by a newline and the certificate.
        WriteTrack("large", "1.4.0", "Setup.zip", "Setup.msi",
            Convert.ToBase64String(RandomNumberGenerator.GetBytes((int)LargePackageSize * 3 / 4)) + "\n" + leafCertificate);

        // FreePort releases each port before the servers bind them.
        Url = $"http://127.0.0.1:{FreePort()}";
        ThrottledUrl = $"http://127.0.0.1:{FreePort()}";
        // A throttle of 0 serves at full speed.
        StartServer(Url, 0);
        throttledServer = StartServer(ThrottledUrl, LargePackageSize);

        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", Url);
        Environment.SetEnvironmentVariable("MSIEXEC_LOG", MsiexecLog);
        // Removed so no msiexec exit code is forced unless a test's child process sets one.
        Environment.SetEnvironmentVariable("MSIEXEC_EXIT_CODE", null);
        Environment.SetEnvironmentVariable("REGISTRY_STUB_DIR", Path.Combine(Root, "registry"));
        // The stubs/bin folder is put first, so its programs are found ahead of same-named ones
        // later on the PATH.
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(repository, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public string Root { get; }

    public string Url { get; }

    /// <summary>
    /// Serves the large track in about three seconds.
    /// </summary>
    public string ThrottledUrl { get; }

    public string MsiexecLog => Path.Combine(Root, "msiexec.log");

    /// <summary>
    /// Creates the view model as App does, on the given command line.
    /// </summary>
    internal static MainWindowViewModel Start(params string[] args) => App.CreateMainWindowViewModel(args);

    /// <summary>
    /// Checks the condition before every 50 ms wait, so a condition that is already true returns at
    /// once; after the deadline an assertion fails the test.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Points the update tool at the throttled server until the result is disposed.
    /// </summary>
    public IDisposable UseThrottledServer()
    {
        // The change is process-wide, so it affects everything that reads the variable until the
        // result is disposed.
        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", ThrottledUrl);
        return new Restore(() => Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", Url));
    }

    public async Task StopThrottledServerAsync() => await throttledServer.StopAsync();

    /// <summary>
    /// A new server on the same URL and tracks folder; Create builds the track packages again in a
    /// fresh temporary folder.
    /// </summary>
    public void RestartThrottledServer() => throttledServer = StartServer(ThrottledUrl, LargePackageSize);

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }

    private WebApplication StartServer(string url, long throttle)
    {
        var app = UpdateServerApp.Create(url, tracksDirectory, throttle);
        // Blocks until the server listens, since a constructor cannot await.
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private void WriteTrack(string track, string version, string? fileName, string executable, string installer)
    {
        var package = Directory.CreateDirectory(Path.Combine(tracksDirectory, track, "package")).FullName;
        File.WriteAllText(Path.Combine(package, executable), installer);
        // For nofilename the written manifest is {"name": "test", "custom": {"version": "1.2.0",
        // "executable": "Setup.msi"}}; the other tracks also get "fileName": "Setup.zip".
        var fileNameField = fileName is null ? "" : $"\"fileName\": \"{fileName}\", ";
        File.WriteAllText(Path.Combine(tracksDirectory, track, "manifest.json"),
            $"{{\"name\": \"test\", \"custom\": {{\"version\": \"{version}\", {fileNameField}\"executable\": \"{executable}\"}}}}");
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system pick a free port, which is released when the listener
        // is disposed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>
/// Runs the given action on Dispose; UseThrottledServer uses it to point the variable back at the
/// unthrottled server.
/// </summary>
public sealed class Restore(Action restore) : IDisposable
{
    public void Dispose() => restore();
}

/// <summary>
/// Ties the collection name to the fixture, so all classes in the collection share one
/// InstallerFixture instance.
/// </summary>
[CollectionDefinition(nameof(InstallerFixture))]
public class InstallerCollection : ICollectionFixture<InstallerFixture>
{
}

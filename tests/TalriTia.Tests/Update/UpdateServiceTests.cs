/*
 * Runs UpdateService against an HttpListener on a free loopback port. The listener returns the
 * current _manifest for /manifest.json and the random Package bytes for every other path. Each
 * test first calls Serve to set the manifest's SHA-256 and get a service pointed at a fresh temp
 * folder. It then checks for an update and downloads it. Dispose closes the listener, which ends
 * the serve loop, and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TalriTia.App.Services;
using Xunit;

namespace TalriTia.Tests.Update;

/// <summary>The update job against an HTTP server on 127.0.0.1 standing in for the update server.</summary>
public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// One static random 300,000-byte body shared by both tests; its digest is computed where a
    /// test needs it.
    /// </summary>
    private static readonly byte[] Package = RandomNumberGenerator.GetBytes(300_000);
    private readonly HttpListener _server = new();
    private readonly string _baseUrl;
    /// <summary>
    /// A new GUID per test instance keeps each test's download folder apart.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "talritia-update-" + Guid.NewGuid().ToString("N"));
    private string _manifest = "";

    public UpdateServiceTests()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped so that HttpListener
        // can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _baseUrl = $"http://127.0.0.1:{port}/";
        _server.Prefixes.Add(_baseUrl);
        _server.Start();
        // Not awaited: the loop runs in the background until the listener is closed.
        _ = ServeAsync();
    }

    [Fact]
    public async Task NewerVersionIsFoundDownloadedWithProgressAndSaved()
    {
        // The manifest carries the package's real SHA-256 as hex, so the download should pass its
        // check.
        var service = Serve(Convert.ToHexString(SHA256.HashData(Package)));
        var progress = new ProgressLog();

        var info = await service.CheckAsync();
        var path = await service.DownloadAsync(info!, progress);

        Assert.Equal(new Version(99, 0, 0), info!.Version);
        Assert.Equal(Path.Combine(_folder, "TalriTia-99.0.0.zip"), path);
        Assert.Equal(Package, File.ReadAllBytes(path));
        // At least two progress reports, the last being exactly 1.0, show progress during the
        // download and at its end.
        Assert.True(progress.Values.Count > 1);
        Assert.Equal(1.0, progress.Values[^1]);
    }

    [Fact]
    public async Task WrongSha256GivesChecksumMismatch()
    {
        // A digest that differs from the package's, so the check has to fail.
        var service = Serve(new string('0', 64));

        var info = await service.CheckAsync();
        var ex = await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAsync(info!, new ProgressLog()));

        Assert.Equal(UpdateErrorKind.ChecksumMismatch, ex.Kind);
        // After a checksum failure the download folder must not exist.
        Assert.False(Directory.Exists(_folder));
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync throw, which ends ServeAsync
        // through its catch.
        _server.Close();
        if (Directory.Exists(_folder)) { Directory.Delete(_folder, true); }
    }

    private UpdateService Serve(string sha256)
    {
        // The $$ raw string keeps single braces literal, and only {{sha256}} is interpolated; the
        // url is relative to the manifest.
        _manifest = $$"""{"version":"99.0.0","url":"files/TalriTia-99.0.0.zip","sha256":"{{sha256}}"}""";
        return new UpdateService(new Uri(_baseUrl + "manifest.json"), _folder);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _server.GetContextAsync(); }
            catch (Exception) { return; }
            // Any path other than /manifest.json gets the package bytes.
            var body = context.Request.Url!.AbsolutePath == "/manifest.json" ? Encoding.UTF8.GetBytes(_manifest) : Package;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Records every reported progress value in order.
    /// </summary>
    private sealed class ProgressLog : IProgress<double>
    {
        public List<double> Values { get; } = new();
        public void Report(double value) => Values.Add(value);
    }
}

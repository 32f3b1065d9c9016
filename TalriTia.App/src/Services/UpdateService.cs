using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalriTia.App.Services
{
    /// <summary>
    /// Checks a small JSON manifest for a newer version, downloads the file it names with progress,
    /// checks its SHA-256 and saves it. The manifest's address comes from the environment variable
    /// <see cref="ManifestUrlVariable"/>. Plain .NET, so the tests compile it in.
    /// </summary>
    public sealed class UpdateService
    {
        /// <summary>The setting that holds the manifest's address.</summary>
        public const string ManifestUrlVariable = "TALRITIA_UPDATE_MANIFEST_URL";

        private readonly HttpClient _http = new();
        private readonly Uri? _manifestUrl;
        private readonly string _downloadFolder;

        /// <summary>Uses the setting and %LocalAppData%\TalriTia\Updates.</summary>
        public UpdateService()
            : this(
                Uri.TryCreate(Environment.GetEnvironmentVariable(ManifestUrlVariable), UriKind.Absolute, out var url) ? url : null,
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalriTia", "Updates"))
        {
        }

        /// <summary>Reads the manifest at <paramref name="manifestUrl"/> and saves into <paramref name="downloadFolder"/>.</summary>
        internal UpdateService(Uri? manifestUrl, string downloadFolder)
        {
            _manifestUrl = manifestUrl;
            _downloadFolder = downloadFolder;
        }

        /// <summary>Returns the newer version the manifest offers, or null when the running one is current.</summary>
        public async Task<UpdateInfo?> CheckAsync()
        {
            if (_manifestUrl is null)
            {
                throw new UpdateException(UpdateErrorKind.Network,
                    $"No update manifest address is set ({ManifestUrlVariable}).");
            }

            string json;
            try
            {
                json = await _http.GetStringAsync(_manifestUrl);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                throw new UpdateException(UpdateErrorKind.Network, ex.Message, ex);
            }

            Manifest? manifest;
            try
            {
                manifest = JsonSerializer.Deserialize<Manifest>(json, JsonSerializerOptions.Web);
            }
            catch (JsonException ex)
            {
                throw new UpdateException(UpdateErrorKind.InvalidManifest, ex.Message, ex);
            }

            var sha256 = new byte[32];
            if (manifest is not { Version: { } text, Url: { } file, Sha256: { } hex }
                || !Version.TryParse(text, out var version)
                || !Uri.TryCreate(_manifestUrl, file, out var url)
                || Convert.FromHexString(hex, sha256, out _, out var written) != OperationStatus.Done
                || written != sha256.Length)
            {
                throw new UpdateException(UpdateErrorKind.InvalidManifest,
                    "The update manifest needs version, url and sha256.");
            }

            var running = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);
            return version > running ? new UpdateInfo(version, url, sha256) : null;
        }

        /// <summary>
        /// Downloads the update, reporting fractions 0..1, checks its SHA-256 and returns the saved
        /// file's path. Nothing is saved when the checksum differs.
        /// </summary>
        public async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress)
        {
            byte[] data;
            try
            {
                using var response = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var stream = await response.Content.ReadAsStreamAsync();
                using var buffer = new MemoryStream();
                var chunk = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(chunk)) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    if (total > 0) { progress.Report((double)buffer.Length / total.Value); }
                }
                data = buffer.ToArray();
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
            {
                throw new UpdateException(UpdateErrorKind.Network, ex.Message, ex);
            }

            if (!SHA256.HashData(data).AsSpan().SequenceEqual(info.Sha256))
            {
                throw new UpdateException(UpdateErrorKind.ChecksumMismatch,
                    "The downloaded file does not match the manifest's SHA-256.");
            }

            var path = Path.Combine(_downloadFolder, Path.GetFileName(Uri.UnescapeDataString(info.Url.AbsolutePath)));
            try
            {
                Directory.CreateDirectory(_downloadFolder);
                await File.WriteAllBytesAsync(path, data);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new UpdateException(UpdateErrorKind.FileSystem, ex.Message, ex);
            }
            return path;
        }

        /// <summary>Opens Windows Explorer with the file selected.</summary>
        public static void RevealInExplorer(string path) =>
            Process.Start("explorer.exe", $"/select,\"{path}\"")?.Dispose();

        /// <summary>The manifest as served: {"version":"1.2.0","url":"...","sha256":"hex"}.</summary>
        private sealed record Manifest(string? Version, string? Url, string? Sha256);
    }

    /// <summary>A newer version and where to get it; <see cref="Url"/> is absolute.</summary>
    public sealed record UpdateInfo(Version Version, Uri Url, byte[] Sha256);

    /// <summary>The update job's states, as UpdateViewModel shows them.</summary>
    public enum UpdateState
    {
        Idle,
        Checking,
        UpToDate,
        CheckFailed,
        Available,
        Downloading,
        Downloaded,
        DownloadFailed,
    }

    /// <summary>What went wrong in an update check or download.</summary>
    public enum UpdateErrorKind
    {
        Network,
        InvalidManifest,
        ChecksumMismatch,
        FileSystem,
    }

    /// <summary>An update failure of a given <see cref="UpdateErrorKind"/>.</summary>
    public sealed class UpdateException : Exception
    {
        public UpdateException(UpdateErrorKind kind, string message, Exception? inner = null)
            : base(message, inner) => Kind = kind;

        public UpdateErrorKind Kind { get; }
    }
}

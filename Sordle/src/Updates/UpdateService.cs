/*
 * Reads a JSON manifest from the feed URL and compares its version with this assembly's version,
 * then can download and launch the installer it names. CheckAsync and CheckNowAsync share one
 * stored check task, and each finished check sets or clears Available. The UpdateInfo from a check
 * feeds DownloadAsync, which streams the file to the temp folder with progress and an optional
 * SHA-256 check. The path it returns is what RunInstaller starts through the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sordle.Updates;

public sealed class UpdateService
{
    public const string DefaultFeedUrl = "https://updates.example/sordle/latest.json";

    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    readonly HttpClient _http;
    /// <summary>
    /// Shared check task: CheckAsync reuses it, so concurrent and later callers await the same
    /// result, even a failed one, until CheckNowAsync replaces it.
    /// </summary>
    Task<UpdateCheckResult>? _check;

    public UpdateService(string? feedUrl = null)
    {
        FeedUrl = string.IsNullOrWhiteSpace(feedUrl) ? DefaultFeedUrl : feedUrl;
        // Normalized so a two-part version's missing build (-1) becomes 0 and revision is dropped,
        // e.g. 1.2 becomes 1.2.0.
        CurrentVersion = Normalize(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0));
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Sordle/" + Display(CurrentVersion));
    }

    public string FeedUrl { get; }
    public Version CurrentVersion { get; }

    /// <summary>The update found by the most recent check, if the feed is newer.</summary>
    public UpdateInfo? Available { get; private set; }

    public bool Dismissed { get; set; }

    /// <summary>
    /// Build is -1 for a two-part version, so Math.Max shows 1.2 as "1.2.0".
    /// </summary>
    public static string Display(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";

    public Task<UpdateCheckResult> CheckAsync() => _check ??= CheckCoreAsync();

    public Task<UpdateCheckResult> CheckNowAsync() => _check = CheckCoreAsync();

    async Task<UpdateCheckResult> CheckCoreAsync()
    {
        try
        {
            // The 15-second token bounds both the request and the JSON read, apart from the
            // client's 10-minute timeout, which is sized for installer downloads.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await using var stream = await _http.GetStreamAsync(FeedUrl, cts.Token);
            var manifest = await JsonSerializer.DeserializeAsync<Manifest>(stream, JsonOptions, cts.Token);

            // A missing version, a blank Url or an unparsable version all count as Failed rather
            // than UpToDate.
            if (manifest?.Version is null || string.IsNullOrWhiteSpace(manifest.Url)
                || !Version.TryParse(manifest.Version, out var feedVersion))
                return new UpdateCheckResult(UpdateCheckOutcome.Failed, null, "the update feed could not be read");

            feedVersion = Normalize(feedVersion);
            if (IsNewer(manifest.Version, CurrentVersion))
            {
                Available = new UpdateInfo(feedVersion, manifest.Url, manifest.Sha256, manifest.Notes);
                return new UpdateCheckResult(UpdateCheckOutcome.Available, Available, null);
            }

            // Cleared so an update found by an earlier check does not linger.
            Available = null;
            return new UpdateCheckResult(UpdateCheckOutcome.UpToDate, null, null);
        }
        catch (Exception ex)
        {
            // Any exception, including the 15-second cancellation, becomes a Failed result, so the
            // returned task does not fault.
            return new UpdateCheckResult(UpdateCheckOutcome.Failed, null, ex.Message);
        }
    }

    /// <summary>Download the installer to the temp dir, verifying its SHA-256 when one is published.</summary>
    public async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        // The name depends only on the version, and FileMode.Create below overwrites an earlier
        // download of the same version.
        var dest = Path.Combine(Path.GetTempPath(), "Sordle-Setup-" + Display(info.Version) + ".exe");

        // ResponseHeadersRead lets the body stream in chunks for progress instead of being
        // buffered whole first.
        using (var response = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var file = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);

            var buffer = new byte[64 * 1024];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // Progress is a fraction from 0 to 1, sent only when the server gives a positive
                // Content-Length; e.g. 32 KiB of 128 KiB reports 0.25.
                if (total > 0) progress?.Report(done / (double)total.Value);
            }
        }

        if (!string.IsNullOrWhiteSpace(info.Sha256))
        {
            string hash;
            // Closed before the check: Windows cannot delete a file that is still open.
            await using (var file = File.OpenRead(dest))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
            // ToHexString yields uppercase, so the published hash is trimmed and compared ignoring
            // case.
            if (!hash.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(dest);
                throw new InvalidDataException("The downloaded installer failed its integrity check.");
            }
        }

        return dest;
    }

    /// <summary>Launch the downloaded installer.</summary>
    public static void RunInstaller(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>True when the feed version is strictly newer. Only major.minor.build compare.</summary>
    internal static bool IsNewer(string? feedVersion, Version current) =>
        feedVersion is not null
        && Version.TryParse(feedVersion, out var v)
        && Normalize(v) > Normalize(current);

    static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>
    /// Properties bind case-insensitively through JsonOptions, and each is nullable so that absent
    /// fields show up as null in CheckCoreAsync.
    /// </summary>
    sealed class Manifest
    {
        public string? Version { get; set; }
        public string? Url { get; set; }
        public string? Sha256 { get; set; }
        public string? Notes { get; set; }
    }
}

/*
 * Turns a MangaDex chapter reference into page entries and downloads each page's bytes. Page
 * downloads from hosts outside mangadex.org also send a timing and size sample to a report
 * endpoint. GetPagesAsync first passes a one-slot gate that spaces chapter lookups at least 1.5
 * seconds apart, then asks the cached service for the URLs. GetPageBytesAsync fetches with the
 * shared client and reports each outcome, and the report post uses that same client.
 */
using System.Net.Http.Json;
using Sordle.Core.Sources;

namespace Sordle.Api.MangaDex;

/// <summary>
/// Resolves a chapter's pages via MangaDex's at-home endpoint (spacing our own calls);
/// returns the bare image URLs untouched.
/// </summary>
public sealed class MangaDexPageSource : IChapterPageSource
{
    private readonly CachedMangaDexService _mangaDex;
    private readonly HttpClient _images = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// One slot, so only one caller at a time reads and updates _lastAtHomeCall.
    /// </summary>
    private readonly SemaphoreSlim _atHomeGate = new(1, 1);
    /// <summary>
    /// MinValue makes the first computed wait negative, so the first lookup goes straight through.
    /// </summary>
    private DateTimeOffset _lastAtHomeCall = DateTimeOffset.MinValue;
    // at-home has its own strict quota; space our calls
    private static readonly TimeSpan AtHomeSpacing = TimeSpan.FromSeconds(1.5);
    private static readonly Uri DefaultReportUrl = new("https://api.mangadex.network/report");
    private readonly Uri _reportUrl;

    public MangaDexPageSource(CachedMangaDexService mangaDex, MangaDexOptions options)
    {
        _mangaDex = mangaDex;
        // A configured ReportUrl replaces the default; a malformed string makes the Uri
        // constructor throw here.
        _reportUrl = options.ReportUrl is { } reportUrl ? new Uri(reportUrl) : DefaultReportUrl;
        _images.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", options.UserAgent);
    }

    public async Task<IReadOnlyList<SourcePage>> GetPagesAsync(ChapterRef chapter, CancellationToken cancellationToken = default)
    {
        if (chapter.SourceKey != SourceKeys.MangaDex)
            throw new NotSupportedException($"Not a MangaDex chapter: {chapter.SourceKey}");

        await _atHomeGate.WaitAsync(cancellationToken);
        try
        {
            // Example: last call at t and now t+0.5s gives a wait of 1s; at t+2s the wait is
            // negative and skipped.
            var wait = _lastAtHomeCall + AtHomeSpacing - DateTimeOffset.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken);
            // The stamp is taken after any delay, so the next caller measures from this moment.
            // The gate is released before the fetch, so only call starts are spaced.
            _lastAtHomeCall = DateTimeOffset.UtcNow;
        }
        finally { _atHomeGate.Release(); }

        var urls = await _mangaDex.GetChapterPagesAsync(chapter.SourceChapterId, cancellationToken);
        return urls.Select(url => new SourcePage(url, null, SourceKeys.MangaDex)).ToList();
    }

    public async Task<byte[]> GetPageBytesAsync(SourcePage page, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, page.Url);
        if (page.Headers is not null)
            foreach (var (name, value) in page.Headers) request.Headers.TryAddWithoutValidation(name, value);

        // time from request start to the read body; byte count from body length.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            response = await _images.SendAsync(request, cancellationToken);
            // A non-success status throws here and is reported as a failure below.
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            Report(page.Url, success: true, bytes.Length, stopwatch.Elapsed, response);
            return bytes;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The failure sample carries 0 bytes, and response is still null if SendAsync itself
            // threw. Cancelled downloads skip this filter and are not reported.
            Report(page.Url, success: false, 0, stopwatch.Elapsed, response);
            throw;
        }
        finally { response?.Dispose(); }
    }

    /// <summary>The telemetry sample for one served image.</summary>
    private void Report(string url, bool success, long bytes, TimeSpan duration, HttpResponseMessage? response)
    {
        // only off-site images qualify
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Host.EndsWith("mangadex.org", StringComparison.OrdinalIgnoreCase)) return;
        // Counts as cached only if some X-Cache value starts with HIT, ignoring case.
        var cached = response is not null && response.Headers.TryGetValues("X-Cache", out var values)
            && values.Any(v => v.StartsWith("HIT", StringComparison.OrdinalIgnoreCase));
        // The task is discarded, so the download returns without waiting for the report post.
        _ = ReportAsync(new { url, success, bytes, duration = (long)duration.TotalMilliseconds, cached });
    }

    private async Task ReportAsync(object payload)
    {
        try
        {
            // The response is disposed at once and its status is ignored.
            using var _ = await _images.PostAsJsonAsync(_reportUrl, payload);
        }
        catch { } // telemetry must never affect reading
    }
}

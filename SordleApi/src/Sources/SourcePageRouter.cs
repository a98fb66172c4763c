using Sordle.Api.MangaDex;
using Sordle.Core.Sources;

namespace Sordle.Api.Sources;

/// <summary>
/// The app's <see cref="IChapterPageSource"/>: MangaDex chapters go to <see cref="MangaDexPageSource"/>,
/// every other chapter to its registered source; other sources' page bytes are fetched here with
/// the headers each page carries.
/// </summary>
public sealed class SourcePageRouter : IChapterPageSource
{
    private readonly MangaDexPageSource _mangaDex;
    private readonly SourceRegistry _registry;
    /// <summary>
    /// Shared by all non-MangaDex sources. It has none of their fetchers' cookies, rate limits or
    /// User-Agent.
    /// </summary>
    private readonly HttpClient _images = new() { Timeout = TimeSpan.FromSeconds(30) };

    public SourcePageRouter(MangaDexPageSource mangaDex, SourceRegistry registry)
    {
        _mangaDex = mangaDex;
        _registry = registry;
    }

    public Task<IReadOnlyList<SourcePage>> GetPagesAsync(ChapterRef chapter, CancellationToken cancellationToken = default)
    {
        // MangaDex is matched before the registry lookup, so it needs no registry entry.
        if (chapter.SourceKey == SourceKeys.MangaDex)
            return _mangaDex.GetPagesAsync(chapter, cancellationToken);

        // An unregistered key throws rather than returning no pages.
        var source = _registry.Get(chapter.SourceKey)
            ?? throw new NotSupportedException($"No source registered for {chapter.SourceKey}");
        return source.GetPagesAsync(chapter.SourceChapterId, cancellationToken);
    }

    public async Task<byte[]> GetPageBytesAsync(SourcePage page, CancellationToken cancellationToken = default)
    {
        if (page.SourceKey == SourceKeys.MangaDex)
            return await _mangaDex.GetPageBytesAsync(page, cancellationToken);

        using var request = new HttpRequestMessage(HttpMethod.Get, page.Url);
        // Only the page's own headers are sent; a page with null Headers goes out with none.
        foreach (var (name, value) in page.Headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);

        using var response = await _images.SendAsync(request, cancellationToken);
        // Any non-success status, 404 included, throws here.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }
}

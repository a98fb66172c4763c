/*
 * Serves MangaDex searches, tag lists, manga details and trending lists through a shared response
 * cache with a lifetime per kind. The caller's allowed content ratings go into each key, so
 * results filtered differently never mix. Chapter pages skip caching. Chapter lists live in a
 * chapter store: a series checked within the last hour is answered from the store. Otherwise the
 * aggregate list is joined with the recent feed and the stored rows, and the series is rewritten.
 */
using Sordle.Api.MangaDex.Models;
using Sordle.Core.Caching;
using Sordle.Core.Models;

namespace Sordle.Api.MangaDex;

// Cache-aside API adapter; the client and browser stay pure for testability.
public sealed class CachedMangaDexService
{
    /// <summary>
    /// Search and advanced search share SearchTtl, and GetMangaAsync reuses TrendingTtl. FeedTtl
    /// only decides when the chapter store is reused, not how long the response cache keeps
    /// anything.
    /// </summary>
    private static readonly TimeSpan TagTtl = TimeSpan.FromDays(7);
    private static readonly TimeSpan SearchTtl = TimeSpan.FromHours(6);
    private static readonly TimeSpan TrendingTtl = TimeSpan.FromHours(3);
    private static readonly TimeSpan FeedTtl = TimeSpan.FromHours(1);

    private readonly MangaDexBrowser _browser;
    private readonly MangaDexClient _client;
    private readonly IResponseCache _cache;
    private readonly IChapterCacheStore _chapterCache;
    private readonly ContentRatings _ratings;

    public CachedMangaDexService(
        MangaDexBrowser browser, MangaDexClient client, IResponseCache cache, IChapterCacheStore chapterCache, ContentRatings ratings)
    {
        _browser = browser;
        _client = client;
        _cache = cache;
        _chapterCache = chapterCache;
        _ratings = ratings;
    }

    public async Task<List<Manga>> SearchAsync(string title, int limit = 20, int offset = 0, CancellationToken cancellationToken = default)
    {
        var allowed = await _ratings.GetAllowedAsync(cancellationToken);
        // The title is trimmed and lowercased, so " One Piece" and "one piece" with the same
        // limit, offset and ratings share one entry, e.g. md:search:20:0:<ratings>:one piece.
        var key = $"md:search:{limit}:{offset}:{string.Join(',', allowed)}:{title.Trim().ToLowerInvariant()}";
        return await _cache.GetOrFetchAsync(key, SearchTtl,
            async ct => (await _browser.SearchAsync(title, limit, offset, allowed, ct)).ToList(), cancellationToken);
    }

    // Tags change rarely, so a long TTL.
    public Task<List<Tag>> GetTagsAsync(CancellationToken cancellationToken = default) =>
        _cache.GetOrFetchAsync("md:tags", TagTtl, async ct => (await _browser.GetAllTagsAsync(ct)).ToList(), cancellationToken);

    public async Task<List<Manga>> AdvancedSearchAsync(MangaQuery query, CancellationToken cancellationToken = default)
    {
        var allowed = await _ratings.GetAllowedAsync(cancellationToken);
        // Apply must run before ToQueryString so that the rating filter is part of both the
        // request and the cache key.
        ContentRatings.Apply(query, allowed);
        return await _cache.GetOrFetchAsync("md:adv:" + query.ToQueryString(), SearchTtl,
            async ct => (await _browser.QueryAsync(query, ct)).ToList(), cancellationToken);
    }

    // Chapter image URLs expire on MangaDex's own clock; fetching fresh avoids
    // replaying stale links.
    public Task<IReadOnlyList<string>> GetChapterPagesAsync(string chapterId, CancellationToken cancellationToken = default) =>
        _client.GetChapterPagesAsync(chapterId, cancellationToken);

    public Task<Manga> GetMangaAsync(string mangaId, CancellationToken cancellationToken = default) =>
        _cache.GetOrFetchAsync($"md:manga:{mangaId}", TrendingTtl, ct => _client.GetMangaAsync(mangaId, ct), cancellationToken);

    public async Task<List<Manga>> GetTrendingAsync(int limit = 30, CancellationToken cancellationToken = default)
    {
        var allowed = await _ratings.GetAllowedAsync(cancellationToken);
        var key = $"md:trending:{limit}:{string.Join(',', allowed)}";
        return await _cache.GetOrFetchAsync(key, TrendingTtl,
            async ct => (await _browser.GetPopularAsync(limit, allowed, ct)).ToList(), cancellationToken);
    }

    public async Task<IReadOnlyList<CachedChapter>> GetChaptersAsync(
        string mangaId, string title, bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        var cached = await _chapterCache.FindSeriesAsync(MediaSource.MangaDex, mangaId, cancellationToken);
        // Stored chapters are reused only when the series exists, no refresh is forced, it has
        // been checked before, and that check is under an hour old. A check 59 minutes ago returns
        // the store; one 61 minutes ago refetches.
        if (cached is not null && !forceRefresh &&
            cached.LastCheckedAt is { } checkedAt &&
            DateTimeOffset.UtcNow - checkedAt < FeedTtl)
        {
            return await _chapterCache.GetChaptersAsync(cached.Id, cancellationToken);
        }

        var existing = cached is null ? [] : await _chapterCache.GetChaptersAsync(cached.Id, cancellationToken);
        // SourceChapterId must be unique within a series, because a duplicate makes ToDictionary
        // throw.
        var existingById = existing.ToDictionary(c => c.SourceChapterId);
        // When several stored chapters share a number, the first one listed stands for that
        // number.
        var existingByNumber = existing.Where(c => c.Number is not null)
            .GroupBy(c => c.Number!)
            .ToDictionary(g => g.Key, g => g.First());

        // Only chapters in this English aggregate are projected into the saved list.
        var aggregate = await _client.GetChapterAggregateAsync(mangaId, ["en"], cancellationToken);

        // Incremental feed: skip chapters we've already seen.
        var since = forceRefresh ? null : cached?.LastCheckedAt?.UtcDateTime;
        // A forced refresh or a series never checked passes null, which asks for the whole feed
        // rather than a window.
        var feed = await _client.GetChapterFeedAsync(mangaId, publishedSince: since, cancellationToken: cancellationToken);
        var feedById = feed.ToDictionary(c => c.Id);
        // For each chapter number, uploads without an external URL win, then the newest PublishAt.
        // For example, a hosted upload beats a newer external one.
        var feedByNumber = feed.Where(c => !string.IsNullOrWhiteSpace(c.Attributes?.Chapter))
            .GroupBy(c => c.Attributes!.Chapter!)
            .ToDictionary(g => g.Key, g => g
                .OrderBy(c => c.Attributes?.ExternalUrl is null ? 0 : 1) // prefer readable entries
                .ThenByDescending(c => c.Attributes?.PublishAt)
                .First());

        var fresh = aggregate.Select(a =>
        {
            // Join on the current chapter id first; fall back to the chapter
            // number because scanlators re-upload under new ids, which would
            // otherwise orphan an already-downloaded copy of the same chapter.
            var matchById = feedById.TryGetValue(a.Id, out var fromId);
            // An id match beats a number match, and a number match is tried only when the
            // aggregate entry has a number.
            var match = matchById ? fromId
                : a.Number is not null && feedByNumber.TryGetValue(a.Number, out var fromNumber) ? fromNumber : null;

            // Preserve prior metadata when the feed doesn't mention this
            // chapter (incremental window) — never clobber with blanks.
            existingById.TryGetValue(a.Id, out var old);
            var oldByNumber = a.Number is not null
                && existingByNumber.TryGetValue(a.Number, out var oldNumber) ? oldNumber : null;
            // The stored row with the same id wins; otherwise the stored row with the same number
            // fills in.
            old ??= oldByNumber;

            var externalUrl = match?.Attributes?.ExternalUrl ?? old?.ExternalUrl;
            var hidden = a.IsUnavailable || match?.Attributes?.IsUnavailable == true;

            // A chapter is readable only when neither source marks it unavailable and it has no
            // external URL. An externally hosted chapter stays listed but unavailable.
            return new CachedChapter
            {
                SourceChapterId = a.Id,
                Number = a.Number,
                Title = match?.Attributes?.Title ?? old?.Title,
                Language = match?.Attributes?.TranslatedLanguage ?? old?.Language ?? "en",
                PublishedAt = match?.Attributes?.PublishAt ?? old?.PublishedAt,
                ExternalUrl = externalUrl,
                PageCount = match?.Attributes?.Pages ?? old?.PageCount,
                IsAvailable = !hidden && externalUrl is null,
            };
        });

        // Always rewrite the series (even with zero chapters) so LastCheckedAt
        // advances and we don't refetch within the TTL window.
        var series = await _chapterCache.SaveChaptersAsync(
            MediaSource.MangaDex, mangaId, title, fresh, DateTimeOffset.UtcNow, replace: true, cancellationToken);

        // Returns what the store holds after saving, not the projected sequence, which is deferred
        // and evaluated only when enumerated.
        return await _chapterCache.GetChaptersAsync(series.Id, cancellationToken);
    }

}

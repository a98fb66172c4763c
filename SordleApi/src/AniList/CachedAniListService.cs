/*
 * Wraps AniListClient so that each call goes through the shared response cache under a key built
 * from its parameters. Whether adult titles are requested comes from the allowed content ratings
 * at call time, and this is checked before the cache lookup. The adult flag is part of the key, so
 * results fetched under one setting are never served under the other.
 */
using System.Text.Json;
using Sordle.Api.AniList.Models;
using Sordle.Api.MangaDex;
using Sordle.Core.Caching;

namespace Sordle.Api.AniList;

/// <summary>
/// Cache-aware facade over <see cref="AniListClient"/>, honoring the same global
/// mature-content setting as the MangaDex sources.
/// </summary>
public sealed class CachedAniListService
{
    private static readonly TimeSpan TrendingTtl = TimeSpan.FromHours(3);
    private static readonly TimeSpan SearchTtl = TimeSpan.FromHours(6);
    private static readonly TimeSpan GenreTtl = TimeSpan.FromDays(7);

    private readonly AniListClient _client;
    private readonly IResponseCache _cache;
    private readonly ContentRatings _ratings;

    public CachedAniListService(AniListClient client, IResponseCache cache, ContentRatings ratings)
    {
        _client = client;
        _cache = cache;
        _ratings = ratings;
    }

    private async Task<bool> IncludeAdultAsync(CancellationToken cancellationToken)
    {
        var allowed = await _ratings.GetAllowedAsync(cancellationToken);
        // Adult anime is included only when the allowed ratings contain the Pornographic rating.
        return allowed.Contains(ContentRatings.Pornographic);
    }

    public async Task<List<AniMedia>> GetTrendingAsync(int perPage = 30, CancellationToken cancellationToken = default)
    {
        var adult = await IncludeAdultAsync(cancellationToken);
        // For perPage 30 with adult content excluded, the key is "ani:trending:30:sfw".
        return await _cache.GetOrFetchAsync($"ani:trending:{perPage}:{(adult ? "adult" : "sfw")}", TrendingTtl,
            async ct => (await _client.GetTrendingAnimeAsync(perPage, adult, ct)).ToList(), cancellationToken);
    }

    public async Task<List<AniMedia>> SearchAsync(string query, int perPage = 30, CancellationToken cancellationToken = default)
    {
        var adult = await IncludeAdultAsync(cancellationToken);
        return await _cache.GetOrFetchAsync(
            $"ani:search:{perPage}:{(adult ? "adult" : "sfw")}:{query.Trim().ToLowerInvariant()}", SearchTtl,
            async ct => (await _client.SearchAnimeAsync(query, perPage, adult, ct)).ToList(), cancellationToken);
    }

    /// <summary>
    /// Detail entries use the three-hour trending lifetime, not the search lifetime. The key has no
    /// adult flag because the detail query takes no isAdult filter.
    /// </summary>
    public Task<AniMedia?> GetAnimeAsync(int id, CancellationToken cancellationToken = default) =>
        _cache.GetOrFetchAsync($"ani:media:{id}", TrendingTtl, ct => _client.GetAnimeAsync(id, ct), cancellationToken);

    public Task<List<string>> GetGenresAsync(CancellationToken cancellationToken = default) =>
        _cache.GetOrFetchAsync("ani:genres", GenreTtl,
            async ct => (await _client.GetGenresAsync(ct)).ToList(), cancellationToken);

    public async Task<List<AniMedia>> AdvancedSearchAsync(AniListMediaFilter filter, CancellationToken cancellationToken = default)
    {
        // This overwrites IncludeAdult on the caller's filter object. It must run before
        // serialization so that the adult setting becomes part of the cache key.
        filter.IncludeAdult = await IncludeAdultAsync(cancellationToken);
        // The key is the whole filter serialized as JSON, so any change to any property, including
        // page, gives a separate cache entry.
        var cacheKey = "ani:adv:" + JsonSerializer.Serialize(filter);
        return await _cache.GetOrFetchAsync(cacheKey, SearchTtl,
            async ct => (await _client.AdvancedSearchAnimeAsync(filter, ct)).ToList(), cancellationToken);
    }
}

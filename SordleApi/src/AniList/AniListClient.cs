/*
 * Holds the GraphQL query texts and posts them to AniList's GraphQL endpoint. Each public method
 * builds a variables object, sends it through QueryAsync and unwraps the typed data envelope. A
 * missing data payload becomes an empty list, or null for a single anime. Adult filtering works by
 * sending isAdult as false when adult content is excluded, and by omitting it otherwise.
 */
using System.Net.Http.Json;
using Sordle.Api.AniList.Models;

namespace Sordle.Api.AniList;

/// <summary>
/// AniList GraphQL client (https://graphql.anilist.co) — the metadata source for anime.
/// </summary>
public sealed class AniListClient
{
    /// <summary>
    /// Fields for list results. Trending, search and advanced queries all splice in this string, so
    /// a field added here is requested by all three.
    /// </summary>
    private const string CardFields =
        "id title { romaji english native } coverImage { extraLarge large color } " +
        "format seasonYear episodes status averageScore genres";

    /// <summary>
    /// The same card fields plus description, banner and tags, which only the single-anime query
    /// requests.
    /// </summary>
    private const string DetailFields =
        "id title { romaji english native } coverImage { extraLarge large color } " +
        "format seasonYear episodes status averageScore genres description bannerImage " +
        "tags { name category }";

    /// <summary>
    /// Always asks for page 1, so callers can change only the page size, not the page.
    /// </summary>
    private static readonly string TrendingQuery =
        "query ($perPage: Int, $isAdult: Boolean) { " +
        "Page(page: 1, perPage: $perPage) { media(sort: TRENDING_DESC, type: ANIME, isAdult: $isAdult) { " + CardFields + " } } }";

    private static readonly string SearchQuery =
        "query ($search: String, $perPage: Int, $isAdult: Boolean) { " +
        "Page(page: 1, perPage: $perPage) { media(search: $search, type: ANIME, sort: SEARCH_MATCH, isAdult: $isAdult) { " + CardFields + " } } }";

    private static readonly string MediaQuery =
        "query ($id: Int) { Media(id: $id, type: ANIME) { " + DetailFields + " } }";

    /// <summary>
    /// Every variable is declared here, but AdvancedSearchAnimeAsync sends only the ones a filter
    /// sets. GraphQL treats an omitted variable as null, so that argument applies no restriction.
    /// </summary>
    private static readonly string AdvancedQuery =
        "query ($page: Int, $perPage: Int, $search: String, $sort: [MediaSort], $genreIn: [String], " +
        "$genreNotIn: [String], $formatIn: [MediaFormat], $statusIn: [MediaStatus], " +
        "$seasonYear: Int, $isAdult: Boolean) { " +
        "Page(page: $page, perPage: $perPage) { media(type: ANIME, search: $search, sort: $sort, " +
        "genre_in: $genreIn, genre_not_in: $genreNotIn, format_in: $formatIn, status_in: $statusIn, " +
        "seasonYear: $seasonYear, isAdult: $isAdult) { " + CardFields + " } } }";

    private readonly HttpClient _http;

    public AniListClient(HttpClient http)
    {
        _http = http;
        // The ??= keeps a base address already set on the injected HttpClient and supplies the
        // AniList endpoint only when none is set.
        _http.BaseAddress ??= new Uri("https://graphql.anilist.co");
    }

    public async Task<IReadOnlyList<AniMedia>> GetTrendingAnimeAsync(int perPage = 30, bool includeAdult = false, CancellationToken cancellationToken = default)
    {
        var vars = new Dictionary<string, object?> { ["perPage"] = perPage };
        // When adult content is allowed, isAdult is left out rather than set to true, so results
        // include both adult and non-adult titles.
        if (!includeAdult) vars["isAdult"] = false;
        var data = await QueryAsync<PageData>(TrendingQuery, vars, cancellationToken);
        // A null envelope, page or media list at any level gives an empty collection.
        return data?.Page?.Media ?? [];
    }

    public async Task<IReadOnlyList<AniMedia>> SearchAnimeAsync(string search, int perPage = 30, bool includeAdult = false, CancellationToken cancellationToken = default)
    {
        var vars = new Dictionary<string, object?> { ["search"] = search, ["perPage"] = perPage };
        if (!includeAdult) vars["isAdult"] = false;
        var data = await QueryAsync<PageData>(SearchQuery, vars, cancellationToken);
        return data?.Page?.Media ?? [];
    }

    public async Task<AniMedia?> GetAnimeAsync(int id, CancellationToken cancellationToken = default)
    {
        // An anonymous object serializes to {"id": ...}, which matches the single $id variable.
        var data = await QueryAsync<MediaData>(MediaQuery, new { id }, cancellationToken);
        return data?.Media;
    }

    /// <summary>AniList's canonical anime genre list (cached for a week by the service).</summary>
    public async Task<IReadOnlyList<string>> GetGenresAsync(CancellationToken cancellationToken = default)
    {
        var data = await QueryAsync<GenreCollectionData>(
            "query { GenreCollection }", new { }, cancellationToken);
        return data?.GenreCollection ?? [];
    }

    public async Task<IReadOnlyList<AniMedia>> AdvancedSearchAnimeAsync(AniListMediaFilter filter, CancellationToken cancellationToken = default)
    {
        var vars = new Dictionary<string, object?>
        {
            ["page"] = filter.Page,
            ["perPage"] = filter.PerPage,
        };

        if (!string.IsNullOrWhiteSpace(filter.Search)) vars["search"] = filter.Search;
        // $sort is declared as [MediaSort], so the single sort value is wrapped in a one-element
        // array.
        if (filter.Sort is not null) vars["sort"] = new[] { filter.Sort };
        // Empty lists are skipped so that an empty genre_in is not sent as a filter that matches
        // nothing.
        if (filter.GenreIn.Count > 0) vars["genreIn"] = filter.GenreIn;
        if (filter.GenreNotIn.Count > 0) vars["genreNotIn"] = filter.GenreNotIn;
        if (filter.FormatIn.Count > 0) vars["formatIn"] = filter.FormatIn;
        if (filter.StatusIn.Count > 0) vars["statusIn"] = filter.StatusIn;
        // The property pattern binds the year only when SeasonYear has a value, so a null year
        // sends no seasonYear variable.
        if (filter.SeasonYear is { } year) vars["seasonYear"] = year;
        if (!filter.IncludeAdult) vars["isAdult"] = false;

        var data = await QueryAsync<PageData>(AdvancedQuery, vars, cancellationToken);
        return data?.Page?.Media ?? [];
    }

    private async Task<T?> QueryAsync<T>(string query, object variables, CancellationToken cancellationToken)
    {
        // An empty request URI resolves to the client's BaseAddress. The body is {"query": ...,
        // "variables": ...}.
        using var response = await _http.PostAsJsonAsync(string.Empty, new { query, variables }, cancellationToken);
        // Any non-2xx status throws HttpRequestException. Only successful responses are
        // deserialized.
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<GraphQLResponse<T>>(cancellationToken);
        // Only the data member is read. A null JSON body yields default(T), which is null for
        // these reference types.
        return payload is not null ? payload.Data : default;
    }
}

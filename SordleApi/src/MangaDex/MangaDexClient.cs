/*
 * Wraps the MangaDex REST API over one shared HttpClient. Public reads (search, single manga,
 * tags, chapter feed, page URLs, aggregate chapter index) go straight through GetFromJsonAsync or
 * GetAsync. Account reads and writes (follows, statuses, read markers, current user) go through
 * SendAuthenticatedAsync, which needs a configured auth provider. Large requests are split on the
 * client side: the chapter feed walks offsets in steps of 100, and read-marker calls send ids in
 * chunks of 100. A failed status on the plain reads surfaces as HttpRequestException, while the
 * authenticated path throws MangaDexApiException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Sordle.Api.MangaDex.Models;

namespace Sordle.Api.MangaDex;

public sealed class MangaDexClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Optional; when it is null or not configured, every authenticated method throws
    /// InvalidOperationException before any request is sent.
    /// </summary>
    private readonly MangaDexAuthProvider? _auth;

    public MangaDexClient(HttpClient http, MangaDexOptions options, MangaDexAuthProvider? auth = null)
    {
        _http = http;
        _auth = auth;
        // The ??= keeps a base address already set on the injected client, so options.BaseUrl
        // applies only when none was set; paths below start with '/', so they resolve against this
        // address's host root.
        _http.BaseAddress ??= new Uri(options.BaseUrl);
    }

    public Task<IReadOnlyList<Manga>> SearchMangaAsync(string title, int limit = 10, CancellationToken cancellationToken = default)
        => SearchMangaAsync(new MangaQuery { Title = title, Limit = limit }, cancellationToken);

    public async Task<IReadOnlyList<Manga>> SearchMangaAsync(MangaQuery query, CancellationToken cancellationToken = default)
    {
        var url = "/manga?" + query.ToQueryString();
        var response = await _http.GetFromJsonAsync<MangaDexCollection<Manga>>(url, cancellationToken);
        // The ?? covers both a JSON null body and a null Data, returning an empty list instead of
        // null.
        return response?.Data ?? [];
    }

    public async Task<IReadOnlyList<string>> GetChapterPagesAsync(string chapterId, CancellationToken cancellationToken = default)
    {
        // The reply gives a server baseUrl plus chapter.hash and the chapter.data file names; each
        // page URL is built as baseUrl/data/hash/file, e.g. base S, hash H and file p1.png give
        // S/data/H/p1.png.
        using var response = await _http.GetAsync($"/at-home/server/{chapterId}", cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

        // A missing baseUrl, chapter, hash or data field, or a data value that is not an array,
        // yields an empty list instead of an exception.
        if (!document.RootElement.TryGetProperty("baseUrl", out var baseUrlElement) ||
            !document.RootElement.TryGetProperty("chapter", out var chapter))
        {
            return [];
        }

        var baseUrl = baseUrlElement.GetString();
        var hash = chapter.TryGetProperty("hash", out var hashElement) ? hashElement.GetString() : null;
        if (baseUrl is null || hash is null || !chapter.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var urls = new List<string>();
        foreach (var page in data.EnumerateArray())
        {
            var file = page.GetString();
            // JSON null entries in the data array are skipped, so the result can be shorter than
            // the array.
            if (file is not null)
            {
                urls.Add($"{baseUrl}/data/{hash}/{file}");
            }
        }
        return urls;
    }

    public async Task<Manga?> GetMangaAsync(string mangaId, CancellationToken cancellationToken = default)
    {
        // The id is escaped here, and includes[]=cover_art asks for cover art in the manga's
        // relationships.
        var response = await _http.GetFromJsonAsync<MangaDexSingle<Manga>>(
            $"/manga/{Uri.EscapeDataString(mangaId)}?includes[]=cover_art",
            cancellationToken);
        return response?.Data;
    }

    public async Task<IReadOnlyList<Tag>> GetTagsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetFromJsonAsync<MangaDexCollection<Tag>>("/manga/tag", cancellationToken);
        return response?.Data ?? [];
    }

    public async Task<IReadOnlyList<Chapter>> GetChapterFeedAsync(string mangaId, IEnumerable<string>? translatedLanguages = null, DateTime? publishedSince = null, CancellationToken cancellationToken = default)
    {
        // The language list defaults to English only and is materialized once, because it is
        // re-enumerated on every page request.
        var languages = (translatedLanguages ?? ["en"]).ToList();
        var all = new List<Chapter>();
        var offset = 0;
        var total = 0;

        // Fetches 100 chapters per request until offset reaches the reported total or 10,000; with
        // a total of 250 it requests offsets 0, 100 and 200, then stops at 300. A null response
        // ends the loop early and keeps the chapters gathered so far.
        do
        {
            var query = new List<string>
            {
                $"limit={ChapterMaxLimit}",
                $"offset={offset}",
                "order[chapter]=asc",
                "includeExternalUrl=1",
                "includeEmptyPages=1",
                "includeFuturePublishAt=0"
            };

            foreach (var language in languages)
            {
                query.Add("translatedLanguage[]=" + Uri.EscapeDataString(language));
            }

            if (publishedSince is not null)
            {
                // ToUniversalTime treats a DateTime of Unspecified kind as local time; the
                // invariant format writes no offset suffix and keeps the digits fixed regardless
                // of culture.
                query.Add(FormattableString.Invariant($"publishAtSince={publishedSince.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ss}"));
            }

            var url = $"/manga/{mangaId}/feed?" + string.Join('&', query);
            var response = await _http.GetFromJsonAsync<MangaDexCollection<Chapter>>(url, cancellationToken);

            if (response is null)
            {
                break;
            }

            all.AddRange(response.Data);
            total = response.Total;
            offset += ChapterMaxLimit;
        } while (offset < total && offset < 10_000);

        return all;
    }

    /// <summary>
    /// Page size for each feed request and the step added to offset after each page.
    /// </summary>
    private const int ChapterMaxLimit = 100;

    /// <summary>
    /// Asks MangaDex to resolve chapter numbers for a manga via the aggregate endpoint.
    /// </summary>
    public async Task<IReadOnlyList<AggregateChapterInfo>> GetChapterAggregateAsync(string mangaId, IEnumerable<string>? translatedLanguages = null, CancellationToken cancellationToken = default)
    {
        // With no languages the joined query is empty, so the URL gets no '?'; unlike the feed,
        // there is no English default here.
        var query = string.Join('&', (translatedLanguages ?? []).Select(l => "translatedLanguage[]=" + Uri.EscapeDataString(l)));
        var url = query.Length == 0
            ? $"/manga/{mangaId}/aggregate"
            : $"/manga/{mangaId}/aggregate?{query}";

        using var response = await _http.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

        var result = new List<AggregateChapterInfo>();
        // The expected shape is volumes → object keyed by volume name → chapters object; a missing
        // or non-object level is skipped rather than treated as an error.
        if (!document.RootElement.TryGetProperty("volumes", out var volumes) ||
            volumes.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        foreach (var volumeProp in volumes.EnumerateObject())
        {
            var volume = volumeProp.Value;
            if (!volume.TryGetProperty("chapters", out var chapters) || chapters.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            foreach (var chapterProp in chapters.EnumerateObject())
            {
                var chapter = chapterProp.Value;
                // Entries without a string id are dropped, while a missing chapter number is kept
                // as null.
                var id = chapter.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                if (id is null)
                {
                    continue;
                }

                var number = chapter.TryGetProperty("chapter", out var chapterEl) ? chapterEl.GetString() : null;

                // "none" is MangaDex's placeholder for special chapters with no number.
                if (number == "none")
                {
                    number = null;
                }

                // Only a literal JSON true counts as unavailable; an absent field or false both
                // give false.
                var unavailable = chapter.TryGetProperty("isUnavailable", out var unavailableEl) &&
                                  unavailableEl.ValueKind == JsonValueKind.True;
                // volumeProp.Name records the volume key that each chapter was listed under.
                result.Add(new AggregateChapterInfo(number, id, unavailable, volumeProp.Name));
            }
        }

        return result;
    }

    public async Task<IReadOnlyList<Chapter>> GetFollowedMangaFeedAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        // The language is fixed to English and the newest readableAt comes first; limit is passed
        // as given, unlike the follows page, which clamps it.
        var url = $"/user/follows/manga/feed?limit={limit}&order[readableAt]=desc&translatedLanguage[]=en";
        var response = await SendAuthenticatedAsync<MangaDexCollection<Chapter>>(HttpMethod.Get, url, jsonBody: null, cancellationToken);
        return response?.Data ?? [];
    }

    public async Task<User?> GetCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendAuthenticatedAsync<MangaDexSingle<User>>(HttpMethod.Get, "/user/me", jsonBody: null, cancellationToken);
        return response?.Data;
    }

    public async Task<MangaDexCollection<Manga>> GetFollowedMangaPageAsync(int limit = 100, int offset = 0, CancellationToken cancellationToken = default)
    {
        // Clamp keeps limit within 1..100, so 0 becomes 1 and 500 becomes 100; offset is passed as
        // given.
        var boundedLimit = Math.Clamp(limit, 1, 100);
        var url = $"/user/follows/manga?limit={boundedLimit}&offset={offset}&includes[]=cover_art";
        var response = await SendAuthenticatedAsync<MangaDexCollection<Manga>>(HttpMethod.Get, url, jsonBody: null, cancellationToken);
        // A body-less reply becomes an empty collection, so callers never get null.
        return response ?? new MangaDexCollection<Manga>();
    }

    public async Task<IReadOnlyDictionary<string, string>> GetMangaStatusesAsync(CancellationToken cancellationToken = default)
    {
        var response = await SendAuthenticatedAsync<MangaStatusResponse>(HttpMethod.Get, "/manga/status", jsonBody: null, cancellationToken);
        return response?.ToDictionary() ?? new Dictionary<string, string>();
    }

    public async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> GetReadMarkersAsync(
        IEnumerable<string> mangaIds,
        CancellationToken cancellationToken = default)
    {
        var merged = new Dictionary<string, IReadOnlyList<string>>();

        // Distinct drops duplicate ids before batching; 250 unique ids go out as three requests of
        // 100, 100 and 50.
        foreach (var chunk in mangaIds.Distinct().Chunk(100))
        {
            var query = string.Join('&', chunk.Select(id => "ids[]=" + Uri.EscapeDataString(id)));
            var response = await SendAuthenticatedAsync<ReadMarkersGroupedResponse>(HttpMethod.Get, $"/manga/read?{query}&grouped=true", jsonBody: null, cancellationToken);
            var values = response?.ToDictionary();

            foreach (var id in chunk)
            {
                // Every requested id gets an entry, with an empty list when the reply omits it or
                // is null, so callers can index by any id they passed.
                merged[id] = values?.TryGetValue(id, out var chapterIds) == true ? chapterIds : [];
            }
        }

        return merged;
    }

    public async Task<IReadOnlyList<string>> GetReadMarkersAsync(string mangaId, CancellationToken cancellationToken = default)
    {
        var response = await SendAuthenticatedAsync<ReadMarkersResponse>(HttpMethod.Get, $"/manga/{mangaId}/read", jsonBody: null, cancellationToken);
        return response?.Data ?? [];
    }

    public async Task MarkChaptersReadAsync(
        string mangaId,
        IReadOnlyList<string> chapterIdsRead,
        IReadOnlyList<string> chapterIdsUnread,
        CancellationToken cancellationToken = default)
    {
        // Read and unread ids are chunked separately and paired by index; with 150 read and 30
        // unread, the first post carries 100 read and 30 unread, the second carries 50 read and
        // none unread. Two empty lists send nothing.
        var readChunks = chapterIdsRead.Chunk(100).ToList();
        var unreadChunks = chapterIdsUnread.Chunk(100).ToList();

        for (var i = 0; i < Math.Max(readChunks.Count, unreadChunks.Count); i++)
        {
            var body = new ChapterReadMarkerBatch(
                i < readChunks.Count ? readChunks[i] : [],
                i < unreadChunks.Count ? unreadChunks[i] : []);

            // The parsed reply is discarded; only the success or failure of each post matters.
            await SendAuthenticatedAsync<JsonElement>(HttpMethod.Post, $"/manga/{mangaId}/read", body, cancellationToken);
        }
    }

    private async Task<T?> SendAuthenticatedAsync<T>(
        HttpMethod method,
        string url,
        object? jsonBody,
        CancellationToken cancellationToken)
    {
        if (_auth is null || !_auth.IsConfigured)
        {
            throw new InvalidOperationException("This endpoint requires authentication. Configure MangaDex credentials and pass a MangaDexAuthProvider to the client.");
        }

        // Allows two attempts: a 401 on the first tells the provider to drop its token, and the
        // next pass asks for one again. A 401 on the second attempt reaches the non-success throw
        // below.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = await _auth.GetAccessTokenAsync(cancellationToken);
            // A new request message is built each pass, because HttpClient refuses to send the
            // same HttpRequestMessage twice.
            using var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            if (jsonBody is not null)
            {
                request.Content = JsonContent.Create(jsonBody);
            }

            using var response = await _http.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                _auth.InvalidateAccessToken();
                continue;
            }

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // X-RateLimit-Retry-After is read as Unix seconds; a missing or non-numeric header
                // leaves retryAfter null. No retry happens here, and the exception carries the
                // time to the caller.
                DateTimeOffset? retryAfter = null;
                if (response.Headers.TryGetValues("X-RateLimit-Retry-After", out var values) &&
                    long.TryParse(values.FirstOrDefault(), out var unixSeconds))
                {
                    retryAfter = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
                }

                throw new MangaDexApiException(
                    response.StatusCode,
                    retryAfter,
                    "MangaDex rate limit reached; waiting before retrying.");
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new MangaDexApiException(response.StatusCode, null, $"MangaDex returned {(int)response.StatusCode} for {method} {url}.");
            }

            // A declared zero-length body returns default instead of failing JSON parsing; an
            // unknown length (null) still goes to parsing.
            if (response.Content.Headers.ContentLength is 0)
            {
                return default;
            }

            return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
        }

        return default;
    }
}

/*
 * Builds MangaQuery objects for common MangaDex searches and passes them to
 * MangaDexClient.SearchMangaAsync. Tag and genre filters take readable names. These are resolved
 * to tag ids through a case-insensitive name map, loaded once from GetTagsAsync and kept for the
 * life of the instance. Genre filtering uses the same path as tag filtering, but also rejects any
 * name whose tag group is not "genre". Tag loading uses a double-checked semaphore, so concurrent
 * first calls fetch the tag list only once.
 */
using Sordle.Api.MangaDex.Models;

namespace Sordle.Api.MangaDex;

/// <summary>
/// High-level helpers for browsing MangaDex by title / tags / genres.
/// </summary>
public sealed class MangaDexBrowser
{
    /// <summary>
    /// Compared case-insensitively against each tag's group to tell genres apart from other tags.
    /// </summary>
    private const string GenreGroup = "genre";
    private readonly MangaDexClient _client;
    private readonly SemaphoreSlim _tagGate = new(1, 1);

    /// <summary>
    /// Both fields stay null until EnsureTagsAsync completes. _tags keeps the list as fetched,
    /// including tags without attributes. _tagsByName being non-null is the signal that loading has
    /// finished.
    /// </summary>
    private IReadOnlyList<Tag>? _tags;
    private Dictionary<string, Tag>? _tagsByName;

    public MangaDexBrowser(MangaDexClient client)
    {
        _client = client;
    }

    /// <summary>Search manga by title.</summary>
    public Task<IReadOnlyList<Manga>> SearchAsync(
        string? title,
        int limit = 20,
        int offset = 0,
        IEnumerable<string>? contentRatings = null,
        CancellationToken cancellationToken = default)
    {
        var query = new MangaQuery { Title = title, Limit = limit, Offset = offset };
        // cover_art is added here and in GetPopularAsync, but FilterAsync and QueryAsync do not
        // add it.
        query.Includes.Add("cover_art");
        // Ratings are appended to the query's list; null leaves that list as the query sets it.
        if (contentRatings is not null) query.ContentRatings.AddRange(contentRatings);

        return _client.SearchMangaAsync(query, cancellationToken);
    }

    /// <summary>Manga matching tags, with negative filtering.</summary>
    public Task<IReadOnlyList<Manga>> WithTagsAsync(
        IEnumerable<string> includeTags,
        IEnumerable<string>? excludeTags = null,
        TagsMode includeMode = TagsMode.And,
        string? title = null,
        int limit = 20,
        CancellationToken cancellationToken = default) =>
        FilterAsync(includeTags, excludeTags, includeMode, requiredGroup: null, title, limit, cancellationToken);

    /// <summary>Manga matching genres (a subset of tags), with negative filtering.</summary>
    public Task<IReadOnlyList<Manga>> WithGenresAsync(
        IEnumerable<string> includeGenres,
        IEnumerable<string>? excludeGenres = null,
        TagsMode includeMode = TagsMode.And,
        string? title = null,
        int limit = 20,
        CancellationToken cancellationToken = default) =>
        FilterAsync(includeGenres, excludeGenres, includeMode, requiredGroup: GenreGroup, title, limit, cancellationToken);

    /// <summary>Free-form query for callers that want full control.</summary>
    public Task<IReadOnlyList<Manga>> QueryAsync(MangaQuery query, CancellationToken cancellationToken = default) =>
        _client.SearchMangaAsync(query, cancellationToken);

    /// <summary>Top manga by follower count — a reliable source for recognisable titles.</summary>
    public Task<IReadOnlyList<Manga>> GetPopularAsync(
        int limit = 30,
        IEnumerable<string>? contentRatings = null,
        CancellationToken cancellationToken = default)
    {
        var query = new MangaQuery { Limit = limit, OrderField = "followedCount", OrderDescending = true };
        query.Includes.Add("cover_art");
        if (contentRatings is not null) query.ContentRatings.AddRange(contentRatings);

        return _client.SearchMangaAsync(query, cancellationToken);
    }

    public async Task<IReadOnlyList<Tag>> GetAllTagsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureTagsAsync(cancellationToken);
        // EnsureTagsAsync guarantees _tags is set once it returns.
        return _tags!;
    }

    public async Task<IReadOnlyList<Tag>> GetTagsByGroupAsync(string group, CancellationToken cancellationToken = default)
    {
        await EnsureTagsAsync(cancellationToken);
        // Tags without Attributes never match, because a null group is never equal to a non-null
        // group.
        return _tags!.Where(t => string.Equals(t.Attributes?.Group, group, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public async Task<IReadOnlyList<string>> GetGenreNamesAsync(CancellationToken cancellationToken = default) =>
        (await GetTagsByGroupAsync(GenreGroup, cancellationToken))
        .Select(t => t.Attributes.DisplayName)
        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
        .ToList();

    private async Task<IReadOnlyList<Manga>> FilterAsync(
        IEnumerable<string> include,
        IEnumerable<string>? exclude,
        TagsMode includeMode,
        string? requiredGroup,
        string? title,
        int limit,
        CancellationToken cancellationToken)
    {
        // Must run first, because ResolveNames reads _tagsByName without loading it.
        await EnsureTagsAsync(cancellationToken);

        var query = new MangaQuery
        {
            Title = title,
            Limit = limit,
            IncludedTagsMode = includeMode
        };

        // ResolveNames is a lazy iterator. AddRange enumerates it here, so an unknown or
        // wrong-group name throws before any search request is sent.
        query.IncludedTagIds.AddRange(ResolveNames(include, requiredGroup));
        // Excluded names go through the same group check, so excluding a non-genre tag through
        // WithGenresAsync also throws.
        if (exclude is not null) query.ExcludedTagIds.AddRange(ResolveNames(exclude, requiredGroup));

        return await _client.SearchMangaAsync(query, cancellationToken);
    }

    private IEnumerable<string> ResolveNames(IEnumerable<string> names, string? requiredGroup)
    {
        foreach (var raw in names)
        {
            // Trimming makes " Action " match "Action", and the dictionary's comparer ignores
            // case.
            var name = raw.Trim();
            if (!_tagsByName!.TryGetValue(name, out var tag))
                throw new ArgumentException($"Unknown MangaDex tag/genre: '{name}'. Call GetAllTagsAsync/GetGenreNamesAsync to list valid names.");

            if (requiredGroup is not null && !string.Equals(tag.Attributes?.Group, requiredGroup, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"'{name}' is a '{tag.Attributes?.Group}', not a '{requiredGroup}'. Use WithTagsAsync for non-genre tags.");

            yield return tag.Id;
        }
    }

    private async Task EnsureTagsAsync(CancellationToken cancellationToken)
    {
        // Fast path that skips the gate once loading has finished.
        if (_tagsByName is not null) return;

        await _tagGate.WaitAsync(cancellationToken);

        try
        {
            // Checked again after acquiring the gate, because another caller may have finished
            // loading while this one waited.
            if (_tagsByName is not null) return;

            var tags = await _client.GetTagsAsync(cancellationToken);
            var byName = new Dictionary<string, Tag>(StringComparer.OrdinalIgnoreCase);

            foreach (var tag in tags)
            {
                if (tag.Attributes is null) continue;
                // Every localized name maps to its tag. If two tags share a name, the later one in
                // the list wins.
                foreach (var name in tag.Attributes.Name.Values) byName[name] = tag;
            }

            // _tags is assigned before _tagsByName, because the unguarded check above tests only
            // _tagsByName and callers then read _tags.
            _tags = tags;
            _tagsByName = byName;
        }
        finally
        {
            // If the fetch throws, both fields stay null and the gate is still released, so the
            // next call retries the load.
            _tagGate.Release();
        }
    }
}

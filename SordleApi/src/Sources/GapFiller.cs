using System.Globalization;
using System.Text.RegularExpressions;
using Sordle.Core.Models;
using Sordle.Core.Sources;

namespace Sordle.Api.Sources;

/// <summary>How one source performed in a gap fill — its chosen row, if it has one.</summary>
/// <param name="Unavailable">
/// <list type="bullet">
///   <item><c>true</c> — the source tried and failed.</item>
///   <item><c>false</c> — the source responded normally.</item>
/// </list>
/// </param>
public sealed record SourceStatus(
    IMangaSource Source,
    SourceLink? Link,
    bool Unavailable,
    string? Error,
    int FilledCount);

/// <summary>The outcome of a gap fill — what was adopted, and the status of every source.</summary>
/// <param name="Filled">Chapters adopted in place of the unavailable ones.</param>
/// <param name="Sources">The status of every source, with what it contributed.</param>
public sealed record GapFillResult(
    IReadOnlyList<SourceChapter> Filled,
    IReadOnlyList<SourceStatus> Sources);

/// <summary>
/// Fills the chapters MangaDex cannot give from the enabled sources, in the reader's order:
/// links the title on each source (by search when no link is stored), takes the source's
/// chapters (cached for <see cref="ChapterTtl"/>) and adopts those whose numbers nothing
/// readable holds yet.
/// </summary>
public sealed class ChapterGapFiller
{
    /// <summary>How long a source's cached chapter list is used before it is fetched again.</summary>
    public static readonly TimeSpan ChapterTtl = TimeSpan.FromHours(6);

    /// <summary>The lowest match score a search hit is linked at without the reader's pick.</summary>
    public const double LinkThreshold = 0.9;

    /// <summary>How many of the title's names are searched before the source counts as lacking it.</summary>
    private const int MaxSearches = 3;

    private static readonly Regex NumberPattern = new(@"\d+(?:\.\d+)?", RegexOptions.Compiled);

    private readonly SourceRegistry _registry;
    private readonly ISourceLinkStore _links;
    private readonly ISourceChapterStore _chapters;

    public ChapterGapFiller(SourceRegistry registry, ISourceLinkStore links, ISourceChapterStore chapters)
    {
        _registry = registry;
        _links = links;
        _chapters = chapters;
    }

    /// <param name="mangaDexId">The manga the chapters belong to.</param>
    /// <param name="titles">Its known titles, preferred first; searched with and matched against.</param>
    /// <param name="mangaDexChapters">The chapters MangaDex lists; available ones without an external URL count as held.</param>
    /// <param name="lastChapter">MangaDex's last chapter of the title; not needed by the fill.</param>
    /// <param name="force">True to fetch every source's chapters even while its cache is fresh.</param>
    public async Task<GapFillResult> FillAsync(
        string mangaDexId,
        IReadOnlyList<string> titles,
        IReadOnlyList<CachedChapter> mangaDexChapters,
        string? lastChapter,
        bool force,
        CancellationToken cancellationToken = default)
    {
        // Numbers already readable; every adopted chapter's number joins them, so a later source
        // never gives a number an earlier one gave.
        var held = mangaDexChapters.Where(c => c.IsAvailable && c.ExternalUrl is null)
            .Select(c => ParseNumber(c.Number)).OfType<double>().ToHashSet();
        var links = await _links.GetLinksAsync(mangaDexId, cancellationToken);
        var filled = new List<SourceChapter>();
        var statuses = new List<SourceStatus>();

        foreach (var setting in await _registry.GetSettingsAsync(cancellationToken))
        {
            if (!setting.Enabled || _registry.Get(setting.Key) is not { } source)
                continue;

            var link = links.FirstOrDefault(l => l.SourceKey == source.Key);
            try
            {
                link ??= await LinkBySearchAsync(mangaDexId, titles, source, cancellationToken);
                if (link.Status != SourceLinkStatus.Linked || link.SourceMangaId is null)
                {
                    statuses.Add(new SourceStatus(source, link, false, null, 0));
                    continue;
                }

                var chapters = await GetChaptersAsync(mangaDexId, source, link, force, cancellationToken);
                var adopted = chapters.Where(c => c.Number is { } number && held.Add(number)).ToList();
                filled.AddRange(adopted);
                statuses.Add(new SourceStatus(source, link, false, null, adopted.Count));
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                if (link is not null)
                {
                    link.LastError = ex.Message;
                    link.LastCheckedAt = DateTimeOffset.UtcNow;
                    await _links.UpsertAsync(link, cancellationToken);
                }
                statuses.Add(new SourceStatus(source, link, true, ex.Message, 0));
            }
        }

        return new GapFillResult(filled, statuses);
    }

    /// <summary>Drops the cached chapters of one source for one manga.</summary>
    public Task ClearChaptersAsync(string mangaDexId, string sourceKey, CancellationToken cancellationToken = default)
        => _chapters.ClearAsync(mangaDexId, sourceKey, cancellationToken);

    /// <summary>
    /// Searches the source with the first titles and stores the outcome: <c>Linked</c> to the best
    /// hit when it scores at least <see cref="LinkThreshold"/>, else <c>NeedsPick</c> when there
    /// were hits, else <c>NotFound</c>.
    /// </summary>
    private async Task<SourceLink> LinkBySearchAsync(
        string mangaDexId, IReadOnlyList<string> titles, IMangaSource source, CancellationToken cancellationToken)
    {
        SourceSearchHit? best = null;
        double bestScore = 0;
        foreach (var title in titles.Take(MaxSearches))
        {
            foreach (var hit in await source.SearchAsync(title, cancellationToken))
            {
                var score = TitleMatcher.Score(titles, hit.Title);
                foreach (var alt in hit.AltTitles ?? [])
                    score = Math.Max(score, TitleMatcher.Score(titles, alt));
                if (best is null || score > bestScore)
                    (best, bestScore) = (hit, score);
            }
            if (bestScore >= LinkThreshold)
                break;
        }

        var now = DateTimeOffset.UtcNow;
        var link = new SourceLink
        {
            MangaDexId = mangaDexId,
            SourceKey = source.Key,
            MatchScore = bestScore,
            LinkedAt = now,
            LastCheckedAt = now,
            Status = best is null ? SourceLinkStatus.NotFound
                : bestScore >= LinkThreshold ? SourceLinkStatus.Linked
                : SourceLinkStatus.NeedsPick,
        };
        // Only a confident match names the source's manga; a pick is left to the reader.
        if (link.Status == SourceLinkStatus.Linked)
        {
            link.SourceMangaId = best!.SourceMangaId;
            link.SourceUrl = best.Url;
            link.SourceTitle = best.Title;
        }

        await _links.UpsertAsync(link, cancellationToken);
        return link;
    }

    /// <summary>The cached chapters while fresh (and not forced), else the source's, replacing the cache.</summary>
    private async Task<IReadOnlyList<SourceChapter>> GetChaptersAsync(
        string mangaDexId, IMangaSource source, SourceLink link, bool force, CancellationToken cancellationToken)
    {
        var cached = await _chapters.GetAsync(mangaDexId, source.Key, cancellationToken);
        if (!force && cached.Count > 0 && DateTimeOffset.UtcNow - cached[0].FetchedAt < ChapterTtl)
            return cached;

        var infos = await source.GetChaptersAsync(link.SourceMangaId!, cancellationToken);
        var now = DateTimeOffset.UtcNow;
        var chapters = infos.Select(c => new SourceChapter
        {
            MangaDexId = mangaDexId,
            SourceKey = source.Key,
            SourceChapterId = c.SourceChapterId,
            Number = c.Number,
            NumberText = c.NumberText,
            Title = c.Title,
            Url = c.Url,
            PublishedAt = c.PublishedAt,
            FetchedAt = now,
        }).OrderBy(c => c.Number ?? double.MaxValue).ToList();
        await _chapters.ReplaceAsync(mangaDexId, source.Key, chapters, now, cancellationToken);

        link.LastCheckedAt = now;
        link.LastError = null;
        await _links.UpsertAsync(link, cancellationToken);
        return chapters;
    }

    /// <summary>The first number in a chapter's number text ("10.5", "Ch. 10.5"), or null.</summary>
    private static double? ParseNumber(string? text)
    {
        var match = text is null ? null : NumberPattern.Match(text);
        return match is { Success: true } ? double.Parse(match.Value, CultureInfo.InvariantCulture) : null;
    }
}

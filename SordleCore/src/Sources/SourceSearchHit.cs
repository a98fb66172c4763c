namespace Sordle.Core.Sources;

/// <summary>
/// One title found by searching a source site. Returned by
/// <see cref="IMangaSource.SearchAsync"/>.
/// </summary>
public sealed record SourceSearchHit(
    string SourceMangaId,
    string Title,
    string Url,
    string? CoverUrl = null,
    IReadOnlyList<string>? AltTitles = null);

/// <summary>
/// One chapter on a source site. Returned by
/// <see cref="IMangaSource.GetChaptersAsync"/>.
/// </summary>
public sealed record SourceChapterInfo(
    string SourceChapterId,
    double? Number,
    string? NumberText,
    string? Title,
    string Url,
    DateTimeOffset? PublishedAt);

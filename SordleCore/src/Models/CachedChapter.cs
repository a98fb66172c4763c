namespace Sordle.Core.Models;

/// <summary>
/// A cached chapter belonging to one <see cref="CachedSeries"/>.
/// </summary>
public sealed class CachedChapter
{
    /// <summary>
    /// Database key; the chapter's identity on the source is SourceChapterId.
    /// </summary>
    public int Id { get; set; }
    public string SourceChapterId { get; set; } = "";

    /// <summary>Original chapter number text, kept raw so "10.5" and "Ch. 10.5"
    /// are both preservable without lossy parsing.</summary>
    public string? Number { get; set; }

    public string? Title { get; set; }
    public string? Language { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    /// <summary>
    /// When this row was written, distinct from PublishedAt on the source.
    /// </summary>
    public DateTimeOffset FetchedAt { get; set; }

    /// <summary>False when the chapter is not available to read.</summary>
    public bool IsAvailable { get; set; } = true;

    /// <summary>External URL of the chapter, if it lives off-site.</summary>
    public string? ExternalUrl { get; set; }

    /// <summary>Number of pages, if known.</summary>
    public int? PageCount { get; set; }

    /// <summary>
    /// Owning CachedSeries; chapters only exist inside one series.
    /// </summary>
    public int CachedSeriesId { get; set; }
}

namespace Sordle.Core.Models;

/// <summary>
/// Source-site cache of a single chapter for one MangaDex manga on one
/// source registration.
/// </summary>
public sealed class SourceChapter
{
    public int Id { get; set; }

    public string MangaDexId { get; set; } = "";
    public string SourceKey { get; set; } = "";
    /// <summary>
    /// Id on the source site, unique only within SourceKey.
    /// </summary>
    public string SourceChapterId { get; set; } = "";

    /// <summary>
    /// Parsed number for sorting; NumberText keeps the raw form when parsing fails.
    /// </summary>
    public double? Number { get; set; }
    public string? NumberText { get; set; }
    public string? Title { get; set; }
    public string Url { get; set; } = "";
    public DateTimeOffset? PublishedAt { get; set; }
    /// <summary>
    /// All rows of one manga and source share this time when replaced together.
    /// </summary>
    public DateTimeOffset FetchedAt { get; set; }
}

namespace Sordle.Core.Models;

/// <summary>
/// A cached title (manga or anime) identified by <c>(Source, SourceId)</c>,
/// together with its cached chapters.
/// </summary>
public sealed class CachedSeries
{
    public int Id { get; set; }
    /// <summary>
    /// Defaults to MangaDex, value 0, so an unset source reads as MangaDex.
    /// </summary>
    public MediaSource Source { get; set; } = MediaSource.MangaDex;
    /// <summary>
    /// Together with Source identifies the title.
    /// </summary>
    public string SourceId { get; set; } = "";

    public string Title { get; set; } = "";

    public string? CoverUrl { get; set; }

    /// <summary>Latest chapter string the source returned.</summary>
    public string? LatestChapter { get; set; }

    public DateTimeOffset FetchedAt { get; set; }
    /// <summary>
    /// Null until the series has been checked for new chapters.
    /// </summary>
    public DateTimeOffset? LastCheckedAt { get; set; }

    /// <summary>
    /// Starts empty, never null.
    /// </summary>
    public List<CachedChapter> Chapters { get; set; } = [];
}
